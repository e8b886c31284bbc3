namespace Agent.Common.Services.Implementation;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Фоновый сервис, отвечающий за отправку логов.
/// </summary>
public class LogHostedService : BackgroundService
{
    private readonly ILogBuffer _logBuffer;
    private readonly ILogger<LogHostedService> _logger;
    private readonly IConnectionManagerRepository _connectionManagerRepository;
    private readonly TimeSpan _delayDuration;

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="LogHostedService"/>.
    /// </summary>
    /// <param name="logBuffer">Буфер логов.</param>
    /// <param name="logger">Сервис записи логов.</param>
    /// <param name="connectionManagerRepository">Сервис управления соединением с API сервера.</param>
    public LogHostedService(
        ILogBuffer logBuffer,
        ILogger<LogHostedService> logger,
        IConnectionManagerRepository connectionManagerRepository)
    {
        _logBuffer = logBuffer;
        _logger = logger;
        _connectionManagerRepository = connectionManagerRepository;
        // Five seconds between cycles, after failed sends as well.
        _delayDuration = TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Старт фонового сервиса.
    /// </summary>
    /// <param name="stoppingToken">Токен отмены асинхронной операции.</param>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogDebug("Starting LogHostedService...");

        // HandleCycle catches send errors itself; this catch mainly gets the cancellation from the
        // delay on shutdown, logs it as an error, and the loop then ends.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await HandleCycle(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while handling the launch queue cycle: {Message}", ex.Message);
            }
        }
    }

    /// <summary>
    /// Обработка одного цикла отправки логов.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены асинхронной операции.</param>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    private async Task HandleCycle(CancellationToken cancellationToken)
    {
        try
        {
            await SendLogs();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending logs.");
        }

        await Task.Delay(_delayDuration, cancellationToken);
    }

    /// <summary>
    /// Отправляет логи на сервер.
    /// </summary>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    private async Task SendLogs()
    {
        // Fetched lines are already removed from the buffer and are not put back if resolving the
        // manager or sending fails.
        var logs = await _logBuffer.FetchLogs();
        if (!logs.Any())
        {
            return;
        }

        // The manager is resolved and the server version queried only when there are logs to send.
        var connectionManager = await _connectionManagerRepository.Get();
        await connectionManager.SendLogs(logs);
    }
}
