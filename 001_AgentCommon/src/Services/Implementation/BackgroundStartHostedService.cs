namespace Agent.Common.Services.Implementation;

using System;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Запускает подключение к Scheduler Api.
/// </summary>
public class BackgroundStartHostedService : BackgroundService
{
    private readonly IConnectionManagerRepository _connectionManagerRepository;
    private readonly ILogger<BackgroundStartHostedService> _logger;

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="BackgroundStartHostedService"/>.
    /// </summary>
    /// <param name="logger">Сервис записи логов.</param>
    /// <param name="connectionManagerRepository">Сервис управления соединением с API сервера.</param>
    public BackgroundStartHostedService(
        ILogger<BackgroundStartHostedService> logger,
        IConnectionManagerRepository connectionManagerRepository)
    {
        _logger = logger;
        _connectionManagerRepository = connectionManagerRepository;
    }

    /// <summary>
    /// Запуск подключения к API сервера.
    /// </summary>
    /// <param name="stoppingToken">Токен отмены операции.</param>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Starting service...");

        try
        {
            // The server version is queried before Open, so an unreachable server or unsupported
            // version exits here without any retry.
            var connectionManager = await _connectionManagerRepository.Get();
            await connectionManager.Open(stoppingToken);
        }
        catch (Exception ex)
        {
            // Any failure, including a missing BaseUri or key, ends the process with
            // GENERAL_ERROR; only the message is logged, without the stack trace.
            _logger.LogCritical("Agent setting error. Details: {Details}", ex.Message);
            Environment.Exit(AppConstants.ExitCodes.GENERAL_ERROR);
        }
    }
}
