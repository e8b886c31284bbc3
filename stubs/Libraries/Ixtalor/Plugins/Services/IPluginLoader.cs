// Stand-in for the maker's package Ixtalor.Plugins: loads plug-ins from their folders.
namespace Ixtalor.Plugins.Services;

/// <summary>
/// Loads plug-ins into the <see cref="IPluginManager"/>.
/// </summary>
public interface IPluginLoader
{
    /// <summary>
    /// Loads the assemblies of one plug-in folder in their own load context (sharing the contract assemblies with
    /// the host) and registers their tasks, replacing a loaded plug-in with the same command.
    /// </summary>
    /// <param name="directory">The plug-in's folder.</param>
    void LoadPlugins(string directory);
}
