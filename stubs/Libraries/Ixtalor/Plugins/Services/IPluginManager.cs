// Stand-in for the maker's package Ixtalor.Plugins: access to the loaded plug-ins.
using Ixtalor.Plugins.Models;

namespace Ixtalor.Plugins.Services;

/// <summary>
/// Holds the loaded plug-ins and runs them.
/// </summary>
public interface IPluginManager
{
    /// <summary>
    /// The loaded plug-ins.
    /// </summary>
    IReadOnlyCollection<PluginInfo> Plugins { get; }

    /// <summary>
    /// Gets the plug-in whose task has the command.
    /// </summary>
    /// <param name="command">Plug-in command.</param>
    /// <exception cref="KeyNotFoundException">No loaded plug-in has the command.</exception>
    PluginInfo GetPluginByCommand(string command);

    /// <summary>
    /// Runs the plug-in once and returns its outputs. The run is logged with secured values masked.
    /// </summary>
    /// <param name="plugin">Plug-in to run.</param>
    /// <param name="parameters">Parameters.</param>
    /// <param name="securedParameters">Names of the parameters whose values are never logged.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<IDictionary<string, object>> RunPlugin(PluginInfo plugin, IDictionary<string, object> parameters,
        IEnumerable<string> securedParameters, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the plug-in, which calls <paramref name="callback"/> once for each result. The run is logged with
    /// secured values masked.
    /// </summary>
    /// <param name="plugin">Plug-in to run.</param>
    /// <param name="parameters">Parameters.</param>
    /// <param name="securedParameters">Names of the parameters whose values are never logged.</param>
    /// <param name="callback">Handles one result of the plug-in.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task RunPlugin(PluginInfo plugin, IDictionary<string, object> parameters, IEnumerable<string> securedParameters,
        Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback,
        CancellationToken cancellationToken = default);
}
