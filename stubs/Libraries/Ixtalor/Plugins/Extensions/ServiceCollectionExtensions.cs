// Stand-in for the maker's package Ixtalor.Plugins: registration of the plug-in services.
using Ixtalor.Plugins.Configuration;
using Ixtalor.Plugins.Services;
using Ixtalor.Plugins.Services.Implementation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Ixtalor.Plugins.Extensions;

/// <summary>
/// Registration of the plug-in services.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="IPluginManager"/> and <see cref="IPluginLoader"/> as singletons. Every sub-folder of
    /// <see cref="PluginOptions.Path"/> is loaded when either is first resolved.
    /// </summary>
    /// <param name="services">Service collection.</param>
    /// <param name="options">Plug-in settings.</param>
    public static IServiceCollection AddPlugins(this IServiceCollection services, PluginOptions options)
    {
        services.TryAddSingleton(Options.Create(options));
        services.TryAddSingleton<PluginManager>();
        services.TryAddSingleton<IPluginLoader, PluginLoader>();
        // The loader loads the plug-in folders when it is made, so the manager is handed out after it.
        services.TryAddSingleton<IPluginManager>(sp =>
        {
            sp.GetRequiredService<IPluginLoader>();
            return sp.GetRequiredService<PluginManager>();
        });
        return services;
    }
}
