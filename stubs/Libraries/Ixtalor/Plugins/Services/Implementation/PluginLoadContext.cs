// Stand-in for the maker's package Ixtalor.Plugins: the load context of one plug-in folder.
using System.Reflection;
using System.Runtime.Loader;

namespace Ixtalor.Plugins.Services.Implementation;

/// <summary>
/// Loads a plug-in folder's assemblies apart from the host's. An assembly the host has already loaded (the contract,
/// Microsoft.Extensions.* abstractions) is shared with the host, so the plug-in's types meet the host's.
/// </summary>
public class PluginLoadContext : AssemblyLoadContext
{
    private readonly string _directory;

    /// <summary>
    /// Initializes a new instance of the <see cref="PluginLoadContext"/> class.
    /// </summary>
    /// <param name="directory">The plug-in's folder.</param>
    public PluginLoadContext(string directory)
        : base($"Plugin: {directory}")
    {
        _directory = directory;
    }

    /// <inheritdoc />
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var shared = Default.Assemblies.FirstOrDefault(x => x.GetName().Name == assemblyName.Name);
        if (shared != null)
        {
            return shared;
        }

        var path = Path.Combine(_directory, assemblyName.Name + ".dll");
        // Whatever is neither the host's nor in the folder is left to the default context.
        return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
    }
}
