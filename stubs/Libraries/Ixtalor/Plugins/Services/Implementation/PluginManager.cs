// Stand-in for the maker's package Ixtalor.Plugins: access to the loaded plug-ins.
using System.Collections.Concurrent;
using Ixtalor.Plugins.Models;
using Microsoft.Extensions.Logging;

namespace Ixtalor.Plugins.Services.Implementation;

/// <summary>
/// Holds the loaded plug-ins by command and runs them.
/// </summary>
public class PluginManager : IPluginManager
{
    private const string SecuredMask = "***";
    private readonly ConcurrentDictionary<string, PluginInfo> _plugins = new();
    private readonly ILogger<PluginManager> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="PluginManager"/> class.
    /// </summary>
    /// <param name="logger">Logger.</param>
    public PluginManager(ILogger<PluginManager> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public IReadOnlyCollection<PluginInfo> Plugins => _plugins.Values.ToList();

    /// <summary>
    /// Registers a plug-in, replacing one with the same command.
    /// </summary>
    /// <param name="plugin">Plug-in.</param>
    public void AddPlugin(PluginInfo plugin)
    {
        _plugins[plugin.PluginTask.Command] = plugin;
        _logger.LogInformation("Plugin {Name} {Version} with command {Command} is loaded.",
            plugin.PluginTask.Name, plugin.Version, plugin.PluginTask.Command);
    }

    /// <inheritdoc />
    public PluginInfo GetPluginByCommand(string command)
    {
        return _plugins.TryGetValue(command, out var plugin)
            ? plugin
            : throw new KeyNotFoundException($"Plugin with command '{command}' is not loaded.");
    }

    /// <inheritdoc />
    public async Task<IDictionary<string, object>> RunPlugin(PluginInfo plugin, IDictionary<string, object> parameters,
        IEnumerable<string> securedParameters, CancellationToken cancellationToken = default)
    {
        LogRun(plugin, parameters, securedParameters);
        var result = await plugin.PluginTask.Run(parameters, cancellationToken);
        _logger.LogInformation("Plugin {Command} finished.", plugin.PluginTask.Command);
        return result;
    }

    /// <inheritdoc />
    public async Task RunPlugin(PluginInfo plugin, IDictionary<string, object> parameters,
        IEnumerable<string> securedParameters,
        Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback,
        CancellationToken cancellationToken = default)
    {
        LogRun(plugin, parameters, securedParameters);
        await plugin.PluginTask.Run(parameters, callback, cancellationToken);
        _logger.LogInformation("Plugin {Command} finished.", plugin.PluginTask.Command);
    }

    private void LogRun(PluginInfo plugin, IDictionary<string, object> parameters, IEnumerable<string> securedParameters)
    {
        var secured = securedParameters.ToHashSet();
        var shown = string.Join(", ",
            parameters.Select(x => $"{x.Key}: {(secured.Contains(x.Key) ? SecuredMask : x.Value)}"));
        _logger.LogInformation("Running plugin {Command} with parameters {Parameters}.",
            plugin.PluginTask.Command, shown);
    }
}
