namespace Agent.Common.Events;

/// <summary>
///     Parameters for the event before running a plugin script.
/// </summary>
public struct BeforeAgentPluginRunArgs
{
    /// <summary>
    ///     Running plugin script.
    /// </summary>
    public string PluginCommand { get; set; }
}
