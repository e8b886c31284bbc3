/*
 * Registers the agent's services on the host: settings bound from configuration, task and
 * connection services, default HTTP clients, the data and log buffers, and the YAML engine with
 * its plugin setup. Midway, a temporary provider is built so that settings, the logger factory and
 * the DataBuffer can be read and placed in a separate collection for plugins. Mapping profiles and
 * extra text encodings are registered last.
 */
using System.Text;
using Agent.Common.Abstract;
using Agent.Common.Buffering;
using Agent.Common.Configuration;
using Agent.Common.Metrics;
using Agent.Common.Runners.Yaml;
using Agent.Common.Services;
using Agent.Common.Services.Implementation;
using Agent.Common.Services.Implementation.ConnectionManagers;
using Agent.Common.Services.Implementation.ConnectionManagers.Fake;
using Agent.Common.Services.Implementation.Logger;
using Mapster;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Cl.Models.StreamDataCollector.Grpc;
using Ixtalor.Plugins.Abstractions.Services;
using Ixtalor.Plugins.Configuration;
using Ixtalor.Plugins.Services;
using Ixtalor.Plugins.Services.Implementation;
using Ixtalor.YamlEngine.Configuration;

namespace Agent.Common.DependencyInjection;

/// <summary>
///     Common host builder extensions.
/// </summary>
public static class HostBuilderExtensions
{
    /// <summary>
    ///     Configures server services.
    /// </summary>
    /// <param name="builder">Host builder.</param>
    /// <returns>Host builder.</returns>
    public static IHostBuilder ConfigureServices(this IHostBuilder builder)
    {
       return builder.ConfigureServices((hostContext, services) =>
       {
           var configuration = hostContext.Configuration;
           services.AddOptions();
           // Binds Settings to the configuration root, so its properties come from top-level keys.
           services.Configure<Settings>(configuration);
           
           services.AddScoped<YamlRunner>();
           
           // metrics
           services.AddConsoleMetrics(hostContext);
           
           services.AddSingleton<ITaskExecutor, TaskExecutor>();
           services.AddSingleton<IWorkConfigRepository, WorkConfigRepository>();
           services.AddSingleton<IConnectionManagerRepository, ConnectionManagerRepository>();
           services.AddSingleton<IEventContext, EventContext>();
           services.AddSingleton<IKeyAccessor, KeyAccessor>();
           services.AddSingleton<IConnectConfigService, ConnectConfigService>();
           services.AddSingleton<IAgentSchedulerApiHttpService, AgentSchedulerApiHttpService>();
           services.AddHostedService<BackgroundStartHostedService>();
           
           // Connection managers
           services.AddSingleton<FakeConnectionManager>();
           // The connection managers are registered by concrete type, so consumers resolve them by
           // class.
           services.AddSingleton<ConnectionManagerV1_0>();
           services.AddSingleton<ConnectionManagerV1_1>();

           // The empty name configures the client that IHttpClientFactory.CreateClient() returns
           // when called without a name. The handler factory runs whenever a handler is built, so
           // AppOptions.IsInsecure must be set before clients are created. When it is true, any
           // server certificate is accepted.
           services
               .AddHttpClient(string.Empty)
               .ConfigurePrimaryHttpMessageHandler(() =>
               {
                   return new HttpClientHandler
                   {
                       ServerCertificateCustomValidationCallback = AppOptions.IsInsecure
                           ? HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                           : null
                   };
               });

           services.AddMemoryCache();
           
           // These calls come before the provider below is built, so that DataBuffer can be
           // resolved from it.
           AddDataBuffer(services);
           AddLogBuffer(services);

           // This intermediate provider holds its own singletons, separate from those the host's
           // final provider creates.
           var buildProvider = services.BuildServiceProvider();
           // Settings are read once here, and their plugin path and file storage are copied into
           // the options below.
           var settings = buildProvider.GetRequiredService<IOptions<Settings>>().Value;
           var loggerFactory = buildProvider.GetRequiredService<ILoggerFactory>();
           
           // Plugins get their own collection, holding only the logger factory, a default HTTP
           // client and the DataBuffer instance from the intermediate provider.
           var pluginServiceCollection = new ServiceCollection();
           pluginServiceCollection.AddSingleton(loggerFactory);
           
           pluginServiceCollection
               .AddHttpClient(string.Empty)
               .ConfigurePrimaryHttpMessageHandler(() =>
               {
                   return new HttpClientHandler
                   {
                       ServerCertificateCustomValidationCallback = AppOptions.IsInsecure
                           ? HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                           : null
                   };
               });
           pluginServiceCollection.AddSingleton(buildProvider.GetRequiredService<DataBuffer>());
           var proxyServiceProvider = new ProxyServiceProvider(pluginServiceCollection);

           // The callback adds the same logger factory, a default HTTP client and the proxy
           // provider to each plugin's services.
           var pluginOptions = new PluginOptions
           {
               Path = settings.Plugins.CSharpPath,
               ConfigurePluginServices = services =>
               {
                   services.AddSingleton(loggerFactory);
                   services
                       .AddHttpClient(string.Empty)
                       .ConfigurePrimaryHttpMessageHandler(() =>
                       {
                           return new HttpClientHandler
                           {
                               ServerCertificateCustomValidationCallback = AppOptions.IsInsecure
                                   ? HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                                   : null
                           };
                       });
                   services.AddSingleton<IProxyServiceProvider>(proxyServiceProvider);
               }
           };
           services.AddYamlEngine(configuration, options =>
           {
               options.FileStorage = settings.FileStorage;
               options.Plugins = pluginOptions;
           });
           
           // Register mapping settings
           TypeAdapterConfig.GlobalSettings.Scan(typeof(AppConstants).Assembly);
           
           // Makes code-page encodings available through Encoding.GetEncoding; .NET does not
           // include them by default.
           Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
       });
    }
    
    private static IServiceCollection AddDataBuffer(this IServiceCollection services)
    {
        services
            .AddGrpcClient<StreamDataCollectorService.StreamDataCollectorServiceClient>((sp, o) =>
            {
                var settings = sp.GetRequiredService<IOptions<Settings>>().Value;
                // Runs when the gRPC client is configured. An empty or relative BaseUri makes the
                // Uri constructor throw.
                o.Address = new Uri(settings.BaseUri);
            })
            .ConfigurePrimaryHttpMessageHandler(() =>
            {
                return new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = AppOptions.IsInsecure
                        ? HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                        : null
                };
            });
        services.AddSingleton<MemoryBuffer>();
        services.AddSingleton<FileSystemBuffer>();
        services.AddSingleton<ChunkManager>();
        // Consumers asking for DataBuffer get AgentDataBuffer. The memory buffer, file system
        // buffer and chunk manager are each one shared instance.
        services.AddSingleton<DataBuffer, AgentDataBuffer>();
        return services;
    }
    
    /// <summary>
    /// Register logger buffer.
    /// </summary>
    /// <param name="services">Service's collection.</param>
    /// <returns>Service's collection.</returns>
    private static IServiceCollection AddLogBuffer(this IServiceCollection services)
    {
        // One LogBuffer is created up front and given to both the logger provider and the
        // ILogBuffer registration, so both share the same instance.
        var logBuffer = new LogBuffer();
        services.AddSingleton<ILoggerProvider>(new TaskLoggerProvider(logBuffer));
        services.AddSingleton<ILogBuffer>(logBuffer);

        services.AddHostedService<LogHostedService>();

        return services;
    }
}
