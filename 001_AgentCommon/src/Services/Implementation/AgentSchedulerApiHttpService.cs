namespace Agent.Common.Services.Implementation;

using System.Net.Http.Json;
using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Agent.Common.Models;
using Microsoft.Extensions.Options;

/// <summary>
/// HTTP-запросы к API сервера через зарегистрированный безымянный клиент.
/// </summary>
public class AgentSchedulerApiHttpService : IAgentSchedulerApiHttpService
{
    private const string VersionRoute = "api/pl/scheduler/version";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<Settings> _settings;

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="AgentSchedulerApiHttpService"/>.
    /// </summary>
    /// <param name="httpClientFactory">Фабрика HTTP-клиентов.</param>
    /// <param name="settings">Настройки агента.</param>
    public AgentSchedulerApiHttpService(
        IHttpClientFactory httpClientFactory,
        IOptions<Settings> settings)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings;
    }

    /// <inheritdoc/>
    public async Task<SchedulerVersion> GetVersion()
    {
        var uri = new Uri(new Uri(_settings.Value.BaseUri), VersionRoute);
        using var client = _httpClientFactory.CreateClient(string.Empty);
        return await client.GetFromJsonAsync<SchedulerVersion>(uri) ?? new SchedulerVersion();
    }
}
