// Stand-in for the maker's scheduler server: sends tasks and cancellations to the registered agents.
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskHolders;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskStorage;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json.Linq;

namespace Scheduler;

/// <summary>
/// Sends <c>DoTask</c> and <c>CancelTask</c> to the agents registered on the hub.
/// </summary>
public class TaskDispatcher
{
    private readonly IHubContext<SchedulerHub> _hubContext;
    private readonly ILogger<TaskDispatcher> _logger;
    private long _lastTaskId;

    /// <summary>
    /// Creates the dispatcher.
    /// </summary>
    /// <param name="hubContext">The hub's context.</param>
    /// <param name="logger">Logger.</param>
    public TaskDispatcher(IHubContext<SchedulerHub> hubContext, ILogger<TaskDispatcher> logger)
    {
        _hubContext = hubContext;
        _logger = logger;
    }

    /// <summary>
    /// Sends a YAML script as a task, with the legacy <c>Type</c> and <c>OwnerInfo</c> filled as a 1.0 scheduler sends them.
    /// </summary>
    /// <param name="script">The YAML script.</param>
    /// <param name="name">Task name; made up when empty.</param>
    /// <param name="variables">A JSON object: one task variable per property.</param>
    /// <param name="parameters">A JSON object: the holder's parameters, and the owner's, which 1.0 agents read.</param>
    /// <param name="storage">The stored values' JSON text, put as is in the task's global storage.</param>
    /// <returns>The task event's id.</returns>
    public async Task<Guid> DoTask(string script, string? name = null, string? variables = null,
        string? parameters = null, string? storage = null)
    {
        var id = Interlocked.Increment(ref _lastTaskId);
        var taskParameters = string.IsNullOrEmpty(parameters) ? new JObject() : JObject.Parse(parameters);
        var taskEvent = new AgentTaskEvent
        {
            TaskInfo = new AgentTaskInfo
            {
                Id = id,
                Name = string.IsNullOrEmpty(name) ? $"task-{id}" : name,
                ScriptType = AgentTaskScriptTypes.Yaml,
                Script = script,
                Variables = string.IsNullOrEmpty(variables)
                    ? []
                    : JObject.Parse(variables).Properties().Select(p => new AgentTaskVariable(p.Name, p.Value)).ToList(),
                GlobalStorage = new AgentTaskGlobalStorage { Value = storage },
                Type = AgentTaskTypes.AlwaysRun,
                OwnerInfo = new AgentTaskOwnerInfo { Id = 1, Type = AgentTaskOwnerTypes.Organization, Parameters = taskParameters },
                HolderInfo = new AgentTaskHolderInfo { Id = 1, Type = AgentTaskHolderTypes.Organization, Parameters = taskParameters },
            },
        };

        await _hubContext.Clients.Group(SchedulerHub.AgentsGroup).SendAsync("DoTask", taskEvent);
        _logger.LogInformation("Task {Name} sent as event {Id}.", taskEvent.TaskInfo.Name, taskEvent.Id);
        return taskEvent.Id;
    }

    /// <summary>
    /// Sends <c>CancelTask</c> for a task event.
    /// </summary>
    /// <param name="taskEventId">The task event's id.</param>
    /// <returns>A task ending when it is sent.</returns>
    public async Task CancelTask(Guid taskEventId)
    {
        await _hubContext.Clients.Group(SchedulerHub.AgentsGroup)
            .SendAsync("CancelTask", new CancelTaskEvent { TaskEventId = taskEventId });
        _logger.LogInformation("Cancel sent for task event {Id}.", taskEventId);
    }
}
