namespace Ixtalor.Core.Models.Agents.Types
{
    /// <summary>
    /// Статус активности агента.
    /// </summary>
    public enum AgentStatus
    {
        Online,
        Offline
    }
}
