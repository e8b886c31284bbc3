namespace Agent.Common.Configuration;

/// <summary>
///     Agent configs.
/// </summary>
public class Agent
{
    /// <summary>
    ///     Count of agent slots.
    /// </summary>
    public int SlotsCount { get; set; } = AppConstants.Defaults.AgentSlotsCount;

    /// <summary>
    ///     Agent name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///     Agent description.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    ///     Agent labels.
    /// </summary>
    public IEnumerable<string> Labels { get; set; } = Array.Empty<string>();
}
