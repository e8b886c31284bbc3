namespace Ixtalor.Core.Models.Agents.Types
{
    /// <summary>
    /// Операционная система агента.
    /// </summary>
    public enum OperationSystemType
    {
        Linux,
        Windows
    }
}
