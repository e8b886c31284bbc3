namespace Ixtalor.Core.Models.Agents.Scheduler
{
    /// <summary>
    /// Тип расписания задачи (устаревший).
    /// </summary>
    public enum AgentTaskTypes
    {
        OneTime,
        Initialization,
        AlwaysRun
    }
}
