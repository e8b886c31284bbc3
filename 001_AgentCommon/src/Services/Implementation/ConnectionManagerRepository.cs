/*
 * Picks the ConnectionManager subclass that matches the scheduler API version. The server version
 * is fetched over HTTP and parsed, then mapped to a manager resolved from the service provider.
 */
namespace Agent.Common.Services.Implementation;

using System;
using System.Threading.Tasks;
using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Agent.Common.Exceptions;
using Agent.Common.Services.Implementation.ConnectionManagers;
using Agent.Common.Services.Implementation.ConnectionManagers.Fake;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Менеджер подключений.
/// </summary>
public class ConnectionManagerRepository : IConnectionManagerRepository
{
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="ConnectionManagerRepository"/>.
    /// </summary>
    /// <param name="serviceProvider">Фабрика сервисов.</param>
    public ConnectionManagerRepository(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <inheritdoc/>
    public async Task<ConnectionManager> Get()
    {
        // Every call makes a fresh version request, and Version.Parse throws on a malformed
        // version string.
        var agentApiVersionResponse = await _serviceProvider.GetRequiredService<IAgentSchedulerApiHttpService>().
            GetVersion();
        var schedulerApiVersion = Version.Parse(agentApiVersionResponse.Version);

        return Get(schedulerApiVersion);
    }

    /// <inheritdoc/>
    public ConnectionManager Get(Version version)
    {
        // Major 0 is rejected as deprecated. Any major above 1 falls out of the switch to the
        // unsupported error.
        switch (version.Major)
        {
            case < 1:
                throw new SchedulerException(
                    $"Scheduler API is deprecated. Please, use agent client < {AppConstants.AgentVersion}.");

            case 1:
                switch (version.Minor)
                {
                    // Only an exact 1.0.0 picks V1_0. Version.Parse("1.0") gives Build -1, so that
                    // version, like 1.0.1 and 1.2, gets V1_1.
                    case 0 when version.Build == 0:
                        return _serviceProvider.GetRequiredService<ConnectionManagerV1_0>();

                    default:
                        return _serviceProvider.GetRequiredService<ConnectionManagerV1_1>();
                }
        }

        throw new SchedulerException("Scheduler API version is not supported. Please, update agent client.");
    }

    /// <summary>
    /// Получает фейковый менеджер подключений, используемый для тестирования.
    /// </summary>
    public ConnectionManager Fake => _serviceProvider.GetRequiredService<FakeConnectionManager>();
}
