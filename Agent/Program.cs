using Agent.Common.Configuration;
using Agent.Common.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// The flag must be set before the host builds its first HTTP client.
AppOptions.IsInsecure = args.Contains("--insecure");

try
{
    using var host = Host.CreateDefaultBuilder()
        .UseEnvironment(Environment.GetEnvironmentVariable(AppConstants.EnvironmentEnv) ?? Environments.Production)
        .ConfigureAppConfiguration(config => config
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddIniFile(AppConstants.DefaultAppsettingsFile, optional: true)
            .AddIniFile(AppConstants.AppsettingsFile, optional: true)
            .AddIniFile(OperatingSystem.IsWindows() ? AppConstants.AppsettingsWindowsFile : AppConstants.AppsettingsLinuxFile,
                optional: true))
        .ConfigureServices()
        .Build();

    // Services may end the process with Environment.Exit, which skips the host's disposal: flush the log on exit.
    var loggerProviders = host.Services.GetServices<ILoggerProvider>().ToList();
    AppDomain.CurrentDomain.ProcessExit += (_, _) => loggerProviders.ForEach(provider => provider.Dispose());

    await host.RunAsync();
    return AppConstants.ExitCodes.SUCCESS;
}
catch (Exception ex)
{
    using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole());
    loggerFactory.CreateLogger("Agent").LogCritical(ex, "The agent stopped with an error: {Message}", ex.Message);
    return AppConstants.ExitCodes.GENERAL_ERROR;
}
