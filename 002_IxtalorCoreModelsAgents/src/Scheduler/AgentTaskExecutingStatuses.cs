namespace Ixtalor.Core.Models.Agents.Scheduler
{
    /// <summary>
    /// Статус выполнения задачи.
    /// </summary>
    public enum AgentTaskExecutingStatuses
    {
        Success,
        Error
    }
}
