namespace Ixtalor.Core.Models.Agents.Scheduler
{
    /// <summary>
    /// Результат регистрации агента.
    /// </summary>
    public enum AgentRegistrationResultTypes
    {
        Success,
        Failure
    }
}
