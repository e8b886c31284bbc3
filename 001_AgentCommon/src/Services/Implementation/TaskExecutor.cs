/*
 * Runs agent tasks in a bounded set of slots, each keyed by task event id and holding a
 * cancellation source. Execute runs a task once under a timeout, turns runner failures into error
 * results and attaches the output captured in the log buffer. ExecuteContinuously runs a task with
 * no timeout until it is cancelled or fails. CancelTask removes a slot and cancels its source,
 * which stops a run of either kind. A DI scope is created per run, so the runner and what it
 * resolves live only for that run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Configuration;
using Agent.Common.Exceptions;
using Agent.Common.Extensions;
using Agent.Common.Helpers;
using Agent.Common.Metrics;
using Agent.Common.Models;
using Agent.Common.Runners;
using Agent.Common.Runners.Yaml;
using App.Metrics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Core.Models.Agents.Helpers;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.YamlEngine.Exceptions;

namespace Agent.Common.Services.Implementation
{
    /// <summary>
    /// Implementing agent task execution.
    /// </summary>
    public class TaskExecutor : ITaskExecutor
    {
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly ILogger<TaskExecutor> _logger;
        private readonly ILogBuffer _logBuffer;
        private readonly IMetricsRoot _metrics;

        /// <summary>
        /// One entry per running task; its count is compared with _slotsCount to refuse new work.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _slots = new ConcurrentDictionary<Guid, CancellationTokenSource>();
        private readonly int _slotsCount;
        private readonly TimeSpan _defaultTimeout;

        /// <summary>
        /// ctor.
        /// </summary>
        /// <param name="serviceScopeFactory"></param>
        /// <param name="logger"></param>
        /// <param name="logBuffer"></param>
        /// <param name="settings"></param>
        /// <param name="metrics"></param>
        public TaskExecutor(
            IServiceScopeFactory serviceScopeFactory,
            ILogger<TaskExecutor> logger,
            ILogBuffer logBuffer,
            IOptions<Settings> settings,
            IMetricsRoot metrics)
        {
            _serviceScopeFactory = serviceScopeFactory;
            _logBuffer = logBuffer;
            _metrics = metrics;
            _logger = logger;
            _slotsCount = settings.Value.Agent.SlotsCount;
            // Settings.Timeout is in seconds and is passed as the fallback to GetTaskTimeout.
            _defaultTimeout = TimeSpan.FromSeconds(settings.Value.Timeout);
        }

        /// <inheritdoc />
        public void CancelTask(Guid taskEventId)
        {
            // The entry is removed here, so the pair-based removal in Execute's finally block
            // later finds nothing.
            if (_slots.TryRemove(taskEventId, out var slot))
            {
                slot.Cancel();
            }
        }

        /// <inheritdoc />
        public async Task<AgentTaskResultEvent> Execute(AgentTaskEvent taskEvent)
        {
            AgentTaskResultEvent result;

            // Example: with SlotsCount 4 and four tasks in _slots, a fifth call throws
            // SlotsOverflowException before a token source is created.
            if (_slots.Count >= _slotsCount)
            {
                throw new SlotsOverflowException();
            }

            var timeout = taskEvent.TaskInfo.Storage<CommonTaskConfiguration>(JsonHelper.CamelCaseOptions)
                .GetTaskTimeout(_defaultTimeout);

            // The source cancels itself once the timeout passes; CancelTask can cancel it sooner
            // through the same token.
            var tokenSource = new CancellationTokenSource(timeout);

            try
            {
                // A second event with the same id is refused here; DoTask reports it as an error
                // result.
                if (!_slots.TryAdd(taskEvent.Id, tokenSource))
                {
                    throw new InvalidOperationException("Task is already being processed.");
                }

                _metrics.IncrementTasksReceived("DefaultItem");

                using var scope = _serviceScopeFactory.CreateScope();
                var serviceProvider = scope.ServiceProvider;
                // TaskLogger reads this dictionary scope to tag log lines with the task id, so
                // lines logged during the run land in the buffer that GetOutput reads below.
                using var loggerScope = _logger.BeginScope(new Dictionary<string, object>()
                {
                    { AppConstants.Logging.TaskEventId, taskEvent.Id }
                });

                // TaskLogger ignores this scope because its state is not a dictionary.
                using var formatLoggerScope = _logger.BeginScope(taskEvent.Id);

                // Only YAML scripts have a runner. Any other script type throws here, and that
                // exception leaves Execute instead of becoming an error result; the finally block
                // still frees the slot.
                IRunner runner = taskEvent.TaskInfo.ScriptType switch
                {
                    AgentTaskScriptTypes.Yaml => serviceProvider.GetRequiredService<YamlRunner>(),
                    _ => throw new NotImplementedException()
                };

                var sw = new Stopwatch();
                sw.Start();

                // Assigned up front so the variable is definitely set; every catch below replaces
                // it.
                result = new();
                try
                {
                    await _metrics.MeasureTasksPreprocessingTimeAsync(async () =>
                    {
                        result = await runner.Process(taskEvent, tokenSource.Token);
                    });

                    _metrics.IncrementTasksProcessed("DefaultItem");
                }
                catch (OperationCanceledException oCe)
                {
                    // Cancellation, whether from the timeout or from CancelTask, becomes an error
                    // result instead of an exception, so a result is still returned to the caller.
                    result = new(taskEvent,
                        AgentTaskHelper.ErrorResult(
                            $"Agent task failed due to timeout of {timeout.TotalSeconds} seconds. Details: {oCe.Message}"));

                    _logger.LogError(oCe, "Agent task was cancelled. Details: {Message}", oCe.Message);

                    _metrics.IncrementTasksFailed("DefaultItem");
                }
                catch (ShellException e)
                {
                    // Shell failures become error results without an extra log entry here.
                    result = new(taskEvent, AgentTaskHelper.ErrorResult(e.Message));
                    _metrics.IncrementTasksFailed("DefaultItem");
                }
                catch (Exception e)
                {
                    result = new(taskEvent, AgentTaskHelper.ErrorResult(e.Message));

                    _logger.LogError(e, "Error while processing agent task. Details: {Message}", e.Message);

                    _metrics.IncrementTasksFailed("DefaultItem");
                }

                // Output is read after success and failure alike, so error results also carry the
                // captured log lines before Compress is applied.
                result.Output = _logBuffer.GetOutput(taskEvent.Id);
                result.Compress();

                _logger.LogDebug("Elapsed time: {ElapsedMilliseconds} ms.", sw.ElapsedMilliseconds);
                sw.Stop();

                return result;
            }
            finally
            {
                // The slot is freed on every path, exceptions included. Only this call's own entry
                // is removed, so a rejected duplicate leaves the running task's slot alone.
                _slots.TryRemove(new KeyValuePair<Guid, CancellationTokenSource>(taskEvent.Id, tokenSource));

                tokenSource.Dispose();
            }
        }

        /// <inheritdoc />
        public async Task ExecuteContinuously(AgentTaskEvent taskEvent)
        {
            if (_slots.Count >= _slotsCount)
            {
                throw new SlotsOverflowException();
            }

            // No timeout is set, so from here only CancelTask can stop the run.
            var tokenSource = new CancellationTokenSource();

            try
            {
                if (!_slots.TryAdd(taskEvent.Id, tokenSource))
                {
                    throw new InvalidOperationException("Task is already being processed.");
                }

                _metrics.IncrementTasksReceived("DefaultItem");

                using var scope = _serviceScopeFactory.CreateScope();
                var serviceProvider = scope.ServiceProvider;
                
                // No dictionary scope is opened here, so this method does not itself set the id
                // that TaskLogger reads.
                using var formatLoggerScope = _logger.BeginScope(taskEvent.Id);

                IRunner runner = taskEvent.TaskInfo.ScriptType switch
                {
                    AgentTaskScriptTypes.Yaml => serviceProvider.GetRequiredService<YamlRunner>(),
                    _ => throw new NotImplementedException()
                };

                try
                {
                    // Errors, cancellation included, are logged and then rethrown, so the caller
                    // sees the run fail.
                    await runner.ProcessContinuously(taskEvent, tokenSource.Token);
                }
                catch (OperationCanceledException oce)
                {
                    _logger.LogError(oce, "Agent task was cancelled. Details: {Message}", oce.Message);

                    throw;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error while processing agent task. Details: {Message}", e.Message);

                    throw;
                }
            }
            finally
            {
                // As in Execute, the slot is freed however the task ends.
                _slots.TryRemove(new KeyValuePair<Guid, CancellationTokenSource>(taskEvent.Id, tokenSource));
                tokenSource.Dispose();
            }
        }
    }
}
