/*
 * Connects the agent to the scheduler hub. Scheduler messages to run or cancel a task are routed
 * to the task executor, and each task's result is sent back over the same connection. When plugin
 * autoload is on, it also sets the shared event context's hook so that a plugin is loaded before a
 * script runs it. YamlRunner honours that hook only if it is constructed after this assignment.
 */
using Agent.Common;
using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Agent.Common.Helpers;
using Agent.Common.Services;
using Mapster;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Plugins.Services;

namespace Agent.Common.Services.Implementation.ConnectionManagers
{
    public class ConnectionManagerV1_1 : ConnectionManager
    {
        private readonly ILogger<ConnectionManagerV1_1> _logger;
        private readonly ITaskExecutor _taskExecutor;

        public ConnectionManagerV1_1(IWorkConfigRepository workConfigRepository, ILogger<ConnectionManagerV1_1> logger,
            IPluginLoader pluginLoader, ITaskExecutor taskExecutor, IKeyAccessor keyAccessor, IConnectConfigService connectConfigService, IPluginManager pluginManager, IOptions<Settings> settings, IEventContext eventContext)
            : base(workConfigRepository, logger, pluginLoader, keyAccessor, connectConfigService, pluginManager, settings)
        {
            _logger = logger;
            _taskExecutor = taskExecutor;

            // LoadPlugin comes from the base class, and its returned value becomes the hook's
            // result.
            if (settings.Value.Plugins.Autoload)
            {
                eventContext.OnBeforePluginRun = x =>
                {
                    return LoadPlugin(x.PluginCommand);
                };
            }

            // The method names come from AppConstants.Scheduler and must match what the hub sends.
            Connection.On<AgentTaskEvent>(AppConstants.Scheduler.DoTask, DoTask);
            Connection.On<CancelTaskEvent>(AppConstants.Scheduler.CancelTask, CancelTask);
        }

        private Task DoTask(AgentTaskEvent taskEvent)
        {
            var taskInfo = taskEvent.TaskInfo;
            _logger.LogInformation("Task received {TaskEventId} - {TaskEventName}. Owner: {TaskEventOwnerType} {TaskEventOwnerId}.",
                taskInfo.Id, taskInfo.Name, taskInfo.HolderInfo.Type, taskInfo.HolderInfo.Id);
#pragma warning disable CS4014 // Так как этот вызов не ожидается, выполнение существующего метода продолжается до тех пор, пока вызов не будет завершен
            Task.Run(async () =>
            {
                AgentTaskResultEvent result;
                try
                {
                    result = await _taskExecutor.Execute(taskEvent);
                }
                catch (Exception e)
                {
                    // A task that could not start, such as one over the slots, still gets an error result.
                    _logger.LogError(e, "Agent task {TaskEventId} could not be executed. Details: {Message}", taskInfo.Id, e.Message);
                    result = new(taskEvent, AgentTaskHelper.ErrorResult(e.Message));
                }

                // A send failure is only logged; the result is lost and the completion log below
                // is skipped.
                try
                {
                    await Connection.SendAsync(AppConstants.Scheduler.HandleTaskResult, result);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Result of agent task {TaskEventId} could not be sent. Details: {Message}", taskInfo.Id, e.Message);
                    return;
                }

                _logger.LogInformation("Agent task {TaskEventId} was completed with result: {ResultStatus}. Details: {ResultMessage}", taskInfo.Id, result.Status, result.Message);
            });
#pragma warning restore CS4014 // Так как этот вызов не ожидается, выполнение существующего метода продолжается до тех пор, пока вызов не будет завершен
            return Task.CompletedTask;
        }

        /// <summary>
        /// Forwards only the event id; what happens for an unknown or already finished id depends
        /// on the executor.
        /// </summary>
        private void CancelTask(CancelTaskEvent cancelTaskEvent)
        {
            _taskExecutor.CancelTask(cancelTaskEvent.TaskEventId);
        }
    }
}
