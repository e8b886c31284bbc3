namespace Ixtalor.Core.Models.Agents.Types
{
    /// <summary>
    /// Состояние координатора.
    /// </summary>
    public enum CoordinatorState
    {
        Active,
        Paused
    }
}
