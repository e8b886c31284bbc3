namespace Agent.Common.Abstract;

/// <summary>
///     Gives the agent's authorization key.
/// </summary>
public interface IKeyAccessor
{
    /// <summary>
    ///     The authorization key.
    /// </summary>
    string Value { get; }
}
