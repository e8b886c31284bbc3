/*
 * Connects the agent to the scheduler server through a SignalR hub, registers it there, keeps the
 * link up, and carries log uploads and plugin downloads over that link. The full constructor
 * builds Connection from Settings. Open checks the base URI and the authorization key, loads the
 * local work configs and the connect config, and then calls EstablishConnection once a second
 * until it is cancelled. EstablishConnection starts the hub, sends the AgentInfo built by
 * GetAgentInfo to the Register method and, when nothing is queued yet, starts the work configs the
 * server returned. SendLogs and LoadPlugin go through the same Connection, so they need Open to
 * have started it.
 */
namespace Agent.Common.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Agent.Common.Exceptions;
using Mapster;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.Logs;
using Ixtalor.Core.Models.Agents.Types;
using Ixtalor.Plugins.Services;
using Ixtalor.ShellProvider.Helpers;
using Newtonsoft.Json;

/// <summary>
/// Класс, отвечающий за взаимодействие с API сервера и агентом.
/// </summary>
public class ConnectionManager
{
    /// <summary>
    /// Pause between failed connection attempts inside EstablishConnection. The token passed to
    /// that delay makes it end early on cancellation.
    /// </summary>
    private static readonly TimeSpan _hubReconnectionTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Pause between passes of the Open loop. It is not tied to the token, so stopping can take up
    /// to this long.
    /// </summary>
    private static readonly TimeSpan _cycleDuration = TimeSpan.FromSeconds(1);
    private readonly IWorkConfigRepository _workConfigRepository;
    private readonly ILogger<ConnectionManager> _logger;
    private readonly IPluginLoader _pluginLoader;
    private readonly IPluginManager _pluginManager;
    private readonly IKeyAccessor _keyAccessor;
    private readonly IConnectConfigService _connectConfigService;

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="ConnectionManager"/> без необходимых зависимостей.
    /// </summary>
    /// <param name="workConfigRepository">Репозиторий конфигураций заданий.</param>
    /// <param name="logger">Сервис записи логов.</param>
    public ConnectionManager(IWorkConfigRepository workConfigRepository, ILogger<ConnectionManager> logger)
    {
        // The debugging constructor leaves Connection, Settings and the plugin, key and
        // connect-config services null. The base Open, Close, SendLogs and LoadPlugin dereference
        // these, so they fail on an instance built this way.
        _workConfigRepository = workConfigRepository;
        _logger = logger;
        _connectConfigService = default!;
        _pluginManager = default!;
        _pluginLoader = default!;
        _keyAccessor = default!;
        Connection = default!;
        Settings = default!;
        _logger.LogWarning("Connection manager is created without settings and is used for debugging purposes. Connection with server is not established.");
    }

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="ConnectionManager"/>.
    /// </summary>
    /// <param name="workConfigRepository">Репозиторий конфигураций заданий.</param>
    /// <param name="logger">Сервис записи логов.</param>
    /// <param name="pluginLoader">Сервис загрузки плагинов.</param>
    /// <param name="keyAccessor">Сервис доступа к ключу авторизации.</param>
    /// <param name="connectConfigService">Сервис конфигурации подключения к внешним системам.</param>
    /// <param name="pluginManager">Сервис доступа к плагинам.</param>
    /// <param name="settings">Настройки агента.</param>
    public ConnectionManager(
        IWorkConfigRepository workConfigRepository,
        ILogger<ConnectionManager> logger,
        IPluginLoader pluginLoader,
        IKeyAccessor keyAccessor,
        IConnectConfigService connectConfigService,
        IPluginManager pluginManager,
        IOptions<Settings> settings)
    {
        _workConfigRepository = workConfigRepository;
        _logger = logger;
        _pluginLoader = pluginLoader;
        _keyAccessor = keyAccessor;
        _pluginManager = pluginManager;
        _connectConfigService = connectConfigService;

        Settings = settings.Value;

        // Standard relative URI resolution is used here. A relative route replaces the last path
        // segment of BaseUri unless BaseUri ends with a slash.
        var url = new Uri(new Uri(settings.Value.BaseUri), AppConstants.Scheduler.HubRoute)
            .ToString();

        Connection = new HubConnectionBuilder()
            .AddNewtonsoftJsonProtocol()
            .WithUrl(
                url,
                opts =>
                {
                    // When AppOptions.IsInsecure is set, the handler that SignalR creates gets a
                    // callback that accepts any server certificate. Otherwise the handler is
                    // returned unchanged.
                    opts.HttpMessageHandlerFactory = message =>
                    {
                        if (message is HttpClientHandler clientHandler &&
                            AppOptions.IsInsecure)
                        {
                            clientHandler.ServerCertificateCustomValidationCallback +=
                                HttpClientHandler
                                    .DangerousAcceptAnyServerCertificateValidator;
                        }

                        return message;
                    };
                })
            .Build();

        // The timeout and keep-alive values come from Settings.Connection and are applied before
        // the connection is ever started.
        Connection.ServerTimeout = settings.Value.Connection.ServerTimeout;
        Connection.HandshakeTimeout = settings.Value.Connection.HandshakeTimeout;
        Connection.KeepAliveInterval = settings.Value.Connection.KeepAliveInterval;

        // The Closed handler only logs. Reconnecting is left to the Open loop, which sees the
        // Disconnected state on its next pass.
        Connection.Closed += error =>
        {
            if (error is null)
            {
                _logger.LogError("Connection terminated.");
            }
            else
            {
                _logger.LogError(error, "Connection terminated. Reason: {Message}", error.Message);
            }

            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// Получает конфигурацию агента.
    /// </summary>
    protected Settings Settings { get; }

    /// <summary>
    /// Получает соединение с сервером.
    /// </summary>
    protected HubConnection Connection { get; }

    /// <summary>
    /// Открывает подключение с сервером.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены асинхронной операции.</param>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    public virtual async Task Open(CancellationToken cancellationToken = default)
    {
        // Both checks run before any loading or network work, so a missing base URI or key fails
        // fast with DataIsNotProvidedException.
        if (string.IsNullOrWhiteSpace(Settings.BaseUri))
        {
            throw new DataIsNotProvidedException(nameof(Settings.BaseUri));
        }

        if (string.IsNullOrWhiteSpace(_keyAccessor.Value))
        {
            throw new DataIsNotProvidedException("Authorization key");
        }

        // The repositories are loaded first because GetAgentInfo reads from both while it builds
        // the registration payload.
        await _workConfigRepository.Load(cancellationToken);
        await _connectConfigService.Load(cancellationToken);

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Once the hub is connected, EstablishConnection returns at once, so each pass of
                // this loop is in effect a once-a-second state check that reconnects after a drop.
                await EstablishConnection(cancellationToken);
            }
            catch (ConnectionFailedException ex)
            {
                _logger.LogCritical(
                    ex,
                    "Connection failed. Reason: {Message}",
                    ex.Message);

                // Running out of retries ends the whole process with the general error exit code.
                // Any other exception is only logged, and the loop tries again.
                Environment.Exit(AppConstants.ExitCodes.GENERAL_ERROR);
            }
            catch (Exception ex)
            {
                _logger.LogCritical(
                    ex,
                    "Error while connecting. Details: {Message}",
                    ex.Message);
            }
            finally
            {
                await Task.Delay(_cycleDuration);
            }
        }
    }

    /// <summary>
    /// Закрывает соединение.
    /// </summary>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    public virtual async Task Close()
    {
        await Connection.StopAsync();
        _logger.LogInformation("Connection stopped.");
    }

    /// <summary>
    /// Отправка логов на сервер.
    /// </summary>
    /// <param name="taskLogs">Логи.</param>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    public virtual Task SendLogs(IEnumerable<AgentTaskExecutionLog> taskLogs)
    {
        return Connection.SendAsync(AppConstants.Scheduler.ReceiveLogs, taskLogs);
    }

    /// <summary>
    /// Загрузка плагина с сервера.
    /// </summary>
    /// <param name="pluginCommand">Команда, по которой определяется плагин.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    protected async Task LoadPlugin(string pluginCommand, CancellationToken cancellationToken = default)
    {
        // A plugin whose PluginTask.Command matches is already loaded, so nothing is downloaded.
        if (_pluginManager.Plugins.Any(x => x.PluginTask.Command == pluginCommand))
        {
            return;
        }

        // The stream is only declared here. It is read in the await foreach below.
        var stream = Connection.StreamAsync<byte[]>(AppConstants.Scheduler.LoadPlugin, pluginCommand, null, cancellationToken);
        var directory = string.Empty;
        var zipPath = Path.Combine(Settings.Plugins.CSharpPath, $"{pluginCommand}.zip");

        // If an archive with this name already exists, the method returns without reading the
        // stream or loading anything.
        if (File.Exists(zipPath))
        {
            return;
        }

        try
        {
            // Each byte-array chunk from the hub is appended in order. The file is disposed before
            // ZipFile reopens it.
            await using (var fs = File.Create(zipPath))
            {
                await foreach (var file in stream)
                {
                    await fs.WriteAsync(file, cancellationToken);
                }
            }

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // The first archive entry's full name is taken as the plugin folder. For example,
                // an entry named "MyPlugin/" gives CSharpPath/MyPlugin/. An empty archive makes
                // First throw.
                directory = Path.Combine(Settings.Plugins.CSharpPath, archive.Entries.First().FullName);
                if (Directory.Exists(directory))
                {
                    // An older copy of the folder is removed so the extraction below does not meet
                    // existing files.
                    Directory.Delete(directory, true);
                }
            }

            ZipFile.ExtractToDirectory(zipPath, Settings.Plugins.CSharpPath);
        }
        finally
        {
            // The archive is deleted whether extraction succeeded or threw. After an exception,
            // LoadPlugins below is never reached.
            File.Delete(zipPath);
        }

        _pluginLoader.LoadPlugins(directory);
    }

    private async Task EstablishConnection(CancellationToken cancellationToken)
    {
        // The counter is local, so every call from Open starts again from zero. With RetryCount 3,
        // failures 1 to 3 each wait 5 s, and the 4th failure throws ConnectionFailedException,
        // which gives RetryCount + 1 tries in all.
        int reconnectionAttempts = 0;

        while (!cancellationToken.IsCancellationRequested &&
               Connection.State == HubConnectionState.Disconnected)
        {
            _logger.LogInformation("Establishing connection.");

            try
            {
                // The linked source puts one deadline of Settings.Connection.Timeout seconds on
                // both StartAsync and the Register call. The outer token can still cancel either
                // of them.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(Settings.Connection.Timeout));

                var connectionToken = cts.Token;

                await Connection.StartAsync(connectionToken);

                var agentInfo = GetAgentInfo();
                var registrationResult = await Connection.InvokeAsync<AgentRegistrationResult>(
                    AppConstants.Scheduler.Register,
                    agentInfo,
                    connectionToken);

                // A refused registration stops the hub so that the state returns to Disconnected.
                // The exception thrown is caught below and counted as a failed attempt.
                if (registrationResult.Result == AgentRegistrationResultTypes.Failure)
                {
                    await Connection.StopAsync(cancellationToken);
                    throw new RegistrationFailedException(registrationResult.Message);
                }

                _logger.LogInformation("Connection established.");

                // Server work configs are applied and started only when nothing is queued to
                // start. A reconnect with work already queued leaves it untouched.
                if (!_workConfigRepository.GetToStart().Any())
                {
                    _workConfigRepository.SetToStart(registrationResult.WorkConfigs);

                    _workConfigRepository.StartAll();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Error while connecting. Details: {Message}",
                    ex.Message);

                // All exceptions from a try count here, including registration refusals and
                // timeouts.
                reconnectionAttempts++;
                if (reconnectionAttempts > Settings.Connection.RetryCount)
                {
                    throw new ConnectionFailedException("Number of connection attempts exceeded.");
                }

                await Task.Delay(_hubReconnectionTimeout, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Получение информации об агенте.
    /// </summary>
    /// <returns>Информация об агенте.</returns>
    /// <exception cref="PlatformNotSupportedException">Операционная система не поддерживается.</exception>
    protected AgentInfo GetAgentInfo()
    {
        // The OS switch throws PlatformNotSupportedException for anything other than Unix or
        // Win32NT. Plugins and local work configs are mapped with Mapster into the scheduler model
        // lists.
        var agentInfo = new AgentInfo
        {
            Name = Settings.Agent.Name,
            Description = Settings.Agent.Description,
            SlotsCount = Settings.Agent.SlotsCount,
            OperationSystemType = OperatingSystemHelper.GetCurrentOS() switch
            {
                PlatformID.Unix => OperationSystemType.Linux,
                PlatformID.Win32NT => OperationSystemType.Windows,
                _ => throw new PlatformNotSupportedException("Operation system is not supported."),
            },
            Key = _keyAccessor.Value,
            Version = AppConstants.AgentVersion,
            Labels = Settings.Agent.Labels,
            Ip = GetIP()?.ToString(),
            ConnectConfig = new()
            {
                Name = _connectConfigService.GetName(),
                Content = _connectConfigService.GetContent(),
            },
            Plugins = _pluginManager.Plugins.Adapt<List<SchedulerAgentPlugin>>(),
            WorkConfigs = _workConfigRepository.GetLocal().Adapt<List<Ixtalor.Core.Models.Agents.Scheduler.AgentConfigs.AgentLocalWorkConfig>>(),
        };

        return agentInfo;
    }

    /// <summary>
    /// Получение IP адреса.
    /// </summary>
    /// <returns>IP адрес.</returns>
    private static IPAddress? GetIP()
    {
        // Returns the first IPv4 address of the local host's DNS entry, or null if there is none.
        // The null leaves AgentInfo.Ip null.
        return Dns.GetHostEntry(Dns.GetHostName())
            .AddressList
            .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
    }
}
