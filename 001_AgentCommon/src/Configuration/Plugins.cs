namespace Agent.Common.Configuration;

/// <summary>
///     Plugins specific configuration.
/// </summary>
public class Plugins
{
    /// <summary>
    ///     Lookup plugin subdirectories and autoload all the plugins
    /// </summary>
    public bool Autoload { get; set; }

    /// <summary>
    ///     Path to library of c# plugins.
    /// </summary>
    public string CSharpPath { get; set; } = AppConstants.Defaults.DllPluginsPath;
}
