/*
 * Keeps the agent connected to the scheduler hub and runs the tasks the hub sends. Open checks the
 * settings and loads local work configurations, then loops once per second, calling
 * EstablishConnection, which returns once the connection is no longer disconnected; a dropped
 * connection is picked up on a later pass. Each attempt starts the hub connection and registers
 * the agent. On the first successful connection it also starts local work configurations through
 * the repository. The hub calls DoTask and CancelTask, which hand work to the task executor;
 * DoTask sends each result back later over the same connection.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Agent.Common.Exceptions;
using Agent.Common.Helpers;
using Mapster;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskHolders;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Ixtalor.Plugins.Services;

namespace Agent.Common.Services.Implementation.ConnectionManagers
{
    /// <inheritdoc />
    public class ConnectionManagerV1_0 : ConnectionManager
    {
        /// <summary>
        /// Pause between failed attempts inside EstablishConnection.
        /// </summary>
        private static readonly TimeSpan _hubReconnectionTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Pause between checks of the connection state in Open, applied after every pass,
        /// including one that failed.
        /// </summary>
        private static readonly TimeSpan _cycleDuration = TimeSpan.FromSeconds(1);

        private readonly ILogger<ConnectionManagerV1_0> _logger;
        private readonly ITaskExecutor _taskExecutor;
        private readonly IKeyAccessor _keyAccessor;
        private readonly IWorkConfigRepository _workConfigRepository;

        /// <summary>
        /// ctor.
        /// </summary>
        /// <param name="workConfigRepository"></param>
        /// <param name="logger"></param>
        /// <param name="pluginLoader"></param>
        /// <param name="taskExecutor"></param>
        /// <param name="keyAccessor"></param>
        /// <param name="connectConfigService"></param>
        /// <param name="pluginManager"></param>
        /// <param name="settings"></param>
        public ConnectionManagerV1_0(
            IWorkConfigRepository workConfigRepository,
            ILogger<ConnectionManagerV1_0> logger,
            IPluginLoader pluginLoader,
            ITaskExecutor taskExecutor,
            IKeyAccessor keyAccessor,
            IConnectConfigService connectConfigService,
            IPluginManager pluginManager,
            IOptions<Settings> settings
        ) : base(workConfigRepository, logger, pluginLoader, keyAccessor, connectConfigService, pluginManager, settings)
        {
            _logger = logger;
            _taskExecutor = taskExecutor;
            _keyAccessor = keyAccessor;
            _workConfigRepository = workConfigRepository;

            // Handlers are registered in the constructor, so they are in place before StartAsync
            // is first called in EstablishConnection.
            Connection.On<AgentTaskEvent>(AppConstants.Scheduler.DoTask, DoTask);
            Connection.On<CancelTaskEvent>(AppConstants.Scheduler.CancelTask, CancelTask);
        }

        /// <inheritdoc />
        public override async Task Open(CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(Settings.BaseUri))
            {
                throw new DataIsNotProvidedException(nameof(Settings.BaseUri));
            }

            // The key is checked before any attempt, so a blank key fails Open at once instead of
            // being retried.
            if (string.IsNullOrWhiteSpace(_keyAccessor.Value))
            {
                throw new DataIsNotProvidedException("Authorization key");
            }

            // Configurations are loaded before the loop, so EstablishConnection can fall back to
            // them after the first successful registration.
            await _workConfigRepository.Load(cancellationToken);

            // Ends only when the token is cancelled. While connected, each pass finds the state is
            // not Disconnected, returns from EstablishConnection at once and waits the cycle
            // delay.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await EstablishConnection(cancellationToken);
                }
                catch (ConnectionFailedException cfe)
                {
                    _logger.LogCritical(cfe, "Connection failed. Reason: {Message}", cfe.Message);
                    // Running out of retries ends the whole process with the general error code
                    // instead of continuing the loop.
                    Environment.Exit(AppConstants.ExitCodes.GENERAL_ERROR);
                }
                catch (Exception e)
                {
                    // Other exceptions, such as the retry delay being cancelled, are logged and
                    // the loop continues.
                    _logger.LogCritical(e, "Error while connecting. Details: {Message}", e.Message);
                }
                finally
                {
                    await Task.Delay(_cycleDuration);
                }
            }
        }

        private async Task EstablishConnection(CancellationToken cancellationToken)
        {
            // The counter is local, so each call of EstablishConnection starts with a fresh retry
            // budget.
            var reconnectionAttempts = 0;

            // Exits once StartAsync has moved the state away from Disconnected, or when the token
            // is cancelled.
            while (!cancellationToken.IsCancellationRequested && Connection.State == HubConnectionState.Disconnected)
            {
                _logger.LogInformation("Establishing connection.");
                
                try
                {
                    // Linked source: either the caller's token or the per-attempt timeout of
                    // Settings.Connection.Timeout seconds cancels both StartAsync and the Register
                    // call.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    cts.CancelAfter(TimeSpan.FromSeconds(Settings.Connection.Timeout));

                    var connectionToken = cts.Token;

                    await Connection.StartAsync(connectionToken);

                    var info = GetAgentInfo();

                    var result = await Connection.InvokeAsync<AgentRegistrationResult>(
                        AppConstants.Scheduler.Register, info, connectionToken);

                    // On refusal the connection is stopped, so the state returns to Disconnected
                    // and the loop tries again; the exception is caught below and counted as a
                    // failed attempt.
                    if (result.Result == AgentRegistrationResultTypes.Failure)
                    {
                        await Connection.StopAsync(cancellationToken);
                        throw new RegistrationFailedException(result.Message);
                    }

                    _logger.LogInformation("Connection established.");

                    // Local configurations are queued only when nothing is queued yet. After
                    // StartAll the repository is locked, so later reconnections do not start them
                    // a second time.
                    if (!_workConfigRepository.GetToStart().Any())
                    {
                        _workConfigRepository.SetToStart(_workConfigRepository.GetLocal());
                        _workConfigRepository.StartAll();
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error while connecting. Details: {Message}", e.Message);

                    reconnectionAttempts++;
                    // Example: with RetryCount 3 the fourth failure in a row throws, so at most
                    // four attempts are made, 5 seconds apart. This exception leaves the method
                    // because it is thrown from inside the catch block.
                    if (reconnectionAttempts > Settings.Connection.RetryCount)
                    {
                        throw new ConnectionFailedException("Number of connection attempts exceeded.");
                    }

                    // If the token is cancelled this delay throws, which ends the method and
                    // reaches the general catch in Open.
                    await Task.Delay(_hubReconnectionTimeout, cancellationToken);
                }
            }
        }

        private Task DoTask(AgentTaskEvent taskEvent)
        {
            // Holder info copies the owner's id and parameters. An owner type other than
            // Organization or User throws NotImplementedException before any work is queued.
            taskEvent.TaskInfo.HolderInfo = new()
            {
                Id = taskEvent.TaskInfo.OwnerInfo.Id,

                Type = taskEvent.TaskInfo.OwnerInfo.Type switch
                {
                    AgentTaskOwnerTypes.Organization => AgentTaskHolderTypes.Organization,
                    AgentTaskOwnerTypes.User => AgentTaskHolderTypes.User,
                    _ => throw new NotImplementedException()
                },

                Parameters = taskEvent.TaskInfo.OwnerInfo.Parameters
            };

            // Script type follows the task type. TaskExecutor has a runner only for Yaml, so
            // OneTime and Initialization tasks end in the catch below and come back as error
            // results.
            taskEvent.TaskInfo.ScriptType = taskEvent.TaskInfo.Type switch
            {
                AgentTaskTypes.OneTime => AgentTaskScriptTypes.Csharp,
                AgentTaskTypes.Initialization => AgentTaskScriptTypes.Homework,
                AgentTaskTypes.AlwaysRun => AgentTaskScriptTypes.Yaml,
                _ => throw new NotImplementedException()
            };

            _logger.LogInformation(
                "Task received {TaskEventId} - {TaskEventName}. Owner: {TaskEventOwnerType} {TaskEventOwnerId}.",
                taskEvent.TaskInfo.Id, taskEvent.TaskInfo.Name, taskEvent.TaskInfo.HolderInfo.Type, taskEvent.TaskInfo.HolderInfo.Id);

            // The task runs in the background, so the hub handler returns at once. A task that
            // could not be executed still gets an error result, and a failed send is logged.
            _ = Task.Run(async () =>
            {
                AgentTaskResultEvent result;
                try
                {
                    result = await _taskExecutor.Execute(taskEvent);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Agent task {TaskEventId} could not be executed. Details: {Message}", taskEvent.Id, e.Message);
                    // Slot overflow and duplicate task ids raised by the executor also end here
                    // and are sent to the hub as error results.
                    result = new(taskEvent, AgentTaskHelper.ErrorResult(e.Message));
                }

                try
                {
                    await Connection.SendAsync(AppConstants.Scheduler.HandleTaskResult, result);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Result of agent task {TaskEventId} could not be sent. Details: {Message}", taskEvent.Id, e.Message);
                    return;
                }

                _logger.LogInformation(
                    "Agent task {TaskEventId} was completed with result: {ResultStatus}. Details: {ResultMessage}",
                    taskEvent.Id, result.Status, result.Message);
            });

            return Task.CompletedTask;
        }

        private void CancelTask(CancelTaskEvent cancelTaskEvent)
        {
            // Cancels by task event id; the executor ignores an id that has no running slot.
            _taskExecutor.CancelTask(cancelTaskEvent.TaskEventId);
        }
    }
}
