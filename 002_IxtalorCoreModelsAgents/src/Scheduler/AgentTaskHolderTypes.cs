namespace Ixtalor.Core.Models.Agents.Scheduler
{
    /// <summary>
    /// Тип владельца задачи.
    /// </summary>
    public enum AgentTaskHolderTypes
    {
        Organization,
        User
    }
}
