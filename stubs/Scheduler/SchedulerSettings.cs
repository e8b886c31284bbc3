// Stand-in for the maker's scheduler and stream data collector servers: their settings.
namespace Scheduler;

/// <summary>
/// Settings of the stand-in, read from the top level of its configuration (command line: <c>--Port 5080</c>).
/// </summary>
public class SchedulerSettings
{
    /// <summary>
    /// Loopback port to listen on; 0 takes a free one.
    /// </summary>
    public int Port { get; set; } = 5080;

    /// <summary>
    /// API version answered on the version route and on registration.
    /// </summary>
    public string ApiVersion { get; set; } = "1.1.0";

    /// <summary>
    /// The only authorization key agents are registered with.
    /// </summary>
    public string ApiKey { get; set; } = "stand-in-key";

    /// <summary>
    /// Folder holding one sub-folder per plug-in, named by the plug-in's command.
    /// </summary>
    public string PluginsPath { get; set; } = "plugins";
}
