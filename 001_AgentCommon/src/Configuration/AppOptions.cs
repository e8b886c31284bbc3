namespace Agent.Common.Configuration;

/// <summary>
///     Application options.
/// </summary>
public static class AppOptions
{
    /// <summary>
    ///     Indicates whether insecure connections are allowed.
    /// </summary>
    public static bool IsInsecure { get; set; }
}
