using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;

namespace Agent.Common.Services;

/// <summary>
///     Executes agent tasks in the agent's slots.
/// </summary>
public interface ITaskExecutor
{
    /// <summary>
    ///     Runs a task once, within its timeout, and returns its result.
    /// </summary>
    /// <param name="taskEvent">Task event.</param>
    /// <returns>Task result.</returns>
    Task<AgentTaskResultEvent> Execute(AgentTaskEvent taskEvent);

    /// <summary>
    ///     Runs a task continuously until it is cancelled or fails.
    /// </summary>
    /// <param name="taskEvent">Task event.</param>
    Task ExecuteContinuously(AgentTaskEvent taskEvent);

    /// <summary>
    ///     Cancels a running task.
    /// </summary>
    /// <param name="taskEventId">Task event id.</param>
    void CancelTask(Guid taskEventId);
}
