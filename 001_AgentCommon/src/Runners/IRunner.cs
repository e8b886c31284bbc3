using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;

namespace Agent.Common.Runners
{
    /// <summary>
    /// Runs the script of an agent task.
    /// </summary>
    public interface IRunner
    {
        /// <summary>
        /// Runs the task's script once.
        /// </summary>
        /// <param name="taskEvent">Task event.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task result.</returns>
        Task<AgentTaskResultEvent> Process(AgentTaskEvent taskEvent, CancellationToken cancellationToken = default);

        /// <summary>
        /// Runs the task's script continuously.
        /// </summary>
        /// <param name="taskEvent">Task event.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task ProcessContinuously(AgentTaskEvent taskEvent, CancellationToken cancellationToken = default);
    }
}
