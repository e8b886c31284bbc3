namespace Ixtalor.Core.Models.Agents.Scheduler.Logs
{
    /// <summary>
    /// Тип строки лога выполнения задачи.
    /// </summary>
    public enum AgentTaskExecutionLogLineTypes
    {
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }
}
