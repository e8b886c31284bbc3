namespace Ixtalor.Core.Models.Agents.Scheduler
{
    /// <summary>
    /// Тип владельца задачи (устаревший).
    /// </summary>
    public enum AgentTaskOwnerTypes
    {
        Organization,
        User
    }
}
