namespace Ixtalor.Core.Models.Agents.Types
{
    /// <summary>
    /// Тип агента: статический (с именем) или динамический.
    /// </summary>
    public enum AgentType
    {
        Static,
        Dynamic
    }
}
