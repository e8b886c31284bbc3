// Stand-in for the maker's package Ixtalor.Plugins: loads plug-ins from their folders.
using System.Reflection;
using System.Runtime.Loader;
using Ixtalor.Plugins.Configuration;
using Ixtalor.Plugins.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ixtalor.Plugins.Services.Implementation;

/// <summary>
/// Loads plug-in folders, each in its own <see cref="PluginLoadContext"/>, into the <see cref="PluginManager"/>.
/// Every sub-folder of <see cref="PluginOptions.Path"/> is loaded when the loader is made.
/// </summary>
public class PluginLoader : IPluginLoader
{
    private readonly PluginManager _pluginManager;
    private readonly PluginOptions _options;
    private readonly ILogger<PluginLoader> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="PluginLoader"/> class and loads the plug-ins found at start.
    /// </summary>
    /// <param name="pluginManager">Manager the loaded plug-ins are registered in.</param>
    /// <param name="options">Plug-in settings.</param>
    /// <param name="logger">Logger.</param>
    public PluginLoader(PluginManager pluginManager, IOptions<PluginOptions> options, ILogger<PluginLoader> logger)
    {
        _pluginManager = pluginManager;
        _options = options.Value;
        _logger = logger;

        if (string.IsNullOrWhiteSpace(_options.Path) || !Directory.Exists(_options.Path))
        {
            _logger.LogInformation("Plugin folder {Path} does not exist; no plugins are loaded at start.", _options.Path);
            return;
        }

        foreach (var directory in Directory.GetDirectories(_options.Path))
        {
            try
            {
                LoadPlugins(directory);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while loading plugins from {Directory}.", directory);
            }
        }
    }

    /// <inheritdoc />
    public void LoadPlugins(string directory)
    {
        directory = Path.GetFullPath(directory);
        var context = new PluginLoadContext(directory);
        var assemblies = Directory.GetFiles(directory, "*.dll")
            .Select(x => context.LoadFromAssemblyName(AssemblyName.GetAssemblyName(x)))
            .Where(x => AssemblyLoadContext.GetLoadContext(x) == context)
            .ToList();

        var taskTypes = assemblies
            .SelectMany(x => x.GetExportedTypes())
            .Where(x => typeof(IPluginTask).IsAssignableFrom(x) && x is { IsAbstract: false, IsInterface: false })
            .ToList();

        if (taskTypes.Count == 0)
        {
            _logger.LogWarning("No plugin task is found in {Directory}.", directory);
            return;
        }

        var services = new ServiceCollection();
        _options.ConfigurePluginServices?.Invoke(services);
        var provider = services.BuildServiceProvider();

        foreach (var taskType in taskTypes)
        {
            var task = (IPluginTask)ActivatorUtilities.CreateInstance(provider, taskType);
            _pluginManager.AddPlugin(new PluginInfo(task, taskType.Assembly.GetName().Version ?? new Version()));
        }
    }
}
