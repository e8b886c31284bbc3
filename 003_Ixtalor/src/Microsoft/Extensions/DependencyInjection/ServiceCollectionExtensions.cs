using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Ixtalor.Plugins.Configuration;
using Ixtalor.Plugins.Extensions;
using Ixtalor.YamlEngine;
using Ixtalor.YamlEngine.Configuration;
using Ixtalor.YamlEngine.Services;
using Ixtalor.YamlEngine.Services.Implementation;
using Ixtalor.ShellProvider.Services;
using Ixtalor.ShellProvider.Services.Implementation;
using YamlDotNet.Serialization.NamingConventions;

namespace Microsoft.Extensions.DependencyInjection
{
    public static partial class ServiceCollectionExtensions
    {
        /// <summary>
        /// Добавление YamlEngine
        /// </summary>
        /// <param name="services">IServiceCollection</param>
        /// <param name="configuration">Конфигурация</param>
        public static IServiceCollection AddYamlEngine(this IServiceCollection services, IConfiguration configuration)
        {
            // Passes an empty configure delegate, so only the values bound from the supplied
            // configuration apply. Resolution goes to the overload taking an extra delegate, below.
            return AddYamlEngine(services, configuration, _ => { });
        }

        /// <summary>
        /// Добавление YamlEngine с настройкой параметров
        /// </summary>
        /// <param name="services">IServiceCollection</param>
        /// <param name="configuration">Конфигурация</param>
        /// <param name="configure">Настройка параметров поверх значений из конфигурации</param>
        public static IServiceCollection AddYamlEngine(this IServiceCollection services, IConfiguration configuration,
            Action<YamlEngineOptions> configure)
        {
            var options = new YamlEngineOptions();
            configuration.Bind(options);
            configure(options);

            services.TryAddSingleton(Microsoft.Extensions.Options.Options.Create(options));
            services.AddPlugins(options.Plugins);
            services.TryAddSingleton<IShellProvider, DefaultShellProvider>();
            services.TryAddSingleton<YamlEngineContextFactory>();
            services.TryAddTransient<IYamlEngine, DefaultYamlEngine>();
            return services;
        }
    }
}
