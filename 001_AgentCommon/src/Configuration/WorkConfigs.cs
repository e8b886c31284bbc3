namespace Agent.Common.Configuration;

/// <summary>
///     Work configs specific configuration.
/// </summary>
public class WorkConfigs
{
    /// <summary>
    ///     Path to directory that stores work configs.
    /// </summary>
    public string Path { get; set; }
}
