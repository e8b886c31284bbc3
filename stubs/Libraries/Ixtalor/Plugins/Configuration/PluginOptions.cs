// Stand-in for the maker's package Ixtalor.Plugins: plug-in settings.
using Microsoft.Extensions.DependencyInjection;

namespace Ixtalor.Plugins.Configuration;

/// <summary>
/// Plug-in settings.
/// </summary>
public class PluginOptions
{
    /// <summary>
    /// Folder whose sub-folders each hold one plug-in; all are loaded at start. Nothing is loaded when empty or missing.
    /// </summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Fills each plug-in's own service collection; the plug-in's task is created from the provider built from it.
    /// </summary>
    public Action<IServiceCollection>? ConfigurePluginServices { get; set; }
}
