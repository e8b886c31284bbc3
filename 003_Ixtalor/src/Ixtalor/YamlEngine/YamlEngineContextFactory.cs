/*
 * Builds a YAML engine context: each CreateContext call resolves the options, logger, plugin
 * manager and shell provider from the held service provider and passes them to a new
 * DefaultYamlEngine.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Plugins.Services;
using Ixtalor.ShellProvider.Services;
using Ixtalor.YamlEngine.Configuration;
using Ixtalor.YamlEngine.Services;
using Ixtalor.YamlEngine.Services.Implementation;

namespace Ixtalor.YamlEngine
{
    /// <summary>
    /// Инициализирует контекст YamlEngine в котором будет производится обработка yaml.
    /// </summary>
    public class YamlEngineContextFactory
    {
        /// <summary>
        /// Kept so dependencies are looked up when a context is created, not when the factory is
        /// constructed.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public YamlEngineContextFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Инициализирует контекст YamlEngine в котором будет производится обработка yaml
        /// </summary>
        public IYamlEngineContext CreateContext()
        {
            // GetRequiredService throws if any of the four services is unregistered, so the
            // registrations must exist before the first call.
            return new DefaultYamlEngine(
                _serviceProvider.GetRequiredService<IOptions<YamlEngineOptions>>(),
                _serviceProvider.GetRequiredService<ILogger<DefaultYamlEngine>>(),
                _serviceProvider.GetRequiredService<IPluginManager>(),
                _serviceProvider.GetRequiredService<IShellProvider>()
            );
        }
    }
}
