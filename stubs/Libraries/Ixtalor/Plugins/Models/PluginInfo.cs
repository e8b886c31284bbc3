// Stand-in for the maker's package Ixtalor.Plugins: a loaded plug-in.
namespace Ixtalor.Plugins.Models;

/// <summary>
/// A loaded plug-in: its task and the version of its assembly.
/// </summary>
public class PluginInfo
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PluginInfo"/> class.
    /// </summary>
    /// <param name="pluginTask">The plug-in's task.</param>
    /// <param name="version">Version of the assembly that holds the task.</param>
    public PluginInfo(IPluginTask pluginTask, Version version)
    {
        PluginTask = pluginTask;
        Version = version;
    }

    /// <summary>
    /// The plug-in's task (its <see cref="IPluginTask.Command"/> and <see cref="IPluginTask.Name"/>).
    /// </summary>
    public IPluginTask PluginTask { get; }

    /// <summary>
    /// Version of the plug-in's assembly.
    /// </summary>
    public Version Version { get; }
}
