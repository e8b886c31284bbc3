// Stand-in for the maker's scheduler server: the SignalR hub agents connect to.
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Ixtalor.Core.Models.Agents.Scheduler.Logs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;

namespace Scheduler;

/// <summary>
/// Hub at <c>api/pl/hubs/scheduler</c>, with the methods the agent invokes.
/// </summary>
public class SchedulerHub : Hub
{
    /// <summary>
    /// Group of the connections whose agents registered; tasks are sent to it.
    /// </summary>
    public const string AgentsGroup = "agents";

    private readonly SchedulerState _state;
    private readonly SchedulerSettings _settings;
    private readonly ILogger<SchedulerHub> _logger;

    /// <summary>
    /// Creates the hub.
    /// </summary>
    /// <param name="state">What was received.</param>
    /// <param name="settings">Settings of the stand-in.</param>
    /// <param name="logger">Logger.</param>
    public SchedulerHub(SchedulerState state, IOptions<SchedulerSettings> settings, ILogger<SchedulerHub> logger)
    {
        _state = state;
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// Registers an agent holding the configured key and hands back the work configs it reported.
    /// </summary>
    /// <param name="agentInfo">The agent's description of itself.</param>
    /// <returns>The registration result.</returns>
    public async Task<AgentRegistrationResult> Register(AgentInfo agentInfo)
    {
        if (agentInfo.Key != _settings.ApiKey)
        {
            _logger.LogWarning("Agent {Name} refused: key {Key} is not known.", agentInfo.Name, agentInfo.Key);
            return AgentRegistrationResult.KeyNotFound(agentInfo.Key);
        }

        _state.Agents.Enqueue(agentInfo);
        await Groups.AddToGroupAsync(Context.ConnectionId, AgentsGroup);
        _logger.LogInformation("Agent {Name} registered with {Count} work configs.", agentInfo.Name, agentInfo.WorkConfigs.Count());

        var workConfigs = agentInfo.WorkConfigs
            .Select(x => new WorkConfigInfo { Name = x.Name, ScriptType = x.ScriptType, Script = x.Script })
            .ToList();
        return AgentRegistrationResult.Success(workConfigs, _settings.ApiVersion);
    }

    /// <summary>
    /// Keeps a task's result.
    /// </summary>
    /// <param name="result">The result.</param>
    public void HandleTaskResult(AgentTaskResultEvent result)
    {
        _logger.LogInformation("Result of task event {Id}: {Status} {Message}", result.Id, result.Status, result.Message);
        _state.Results.Enqueue(result);
    }

    /// <summary>
    /// Keeps tasks' log lines.
    /// </summary>
    /// <param name="logs">The logs, one per task event.</param>
    public void ReceiveLogs(IEnumerable<AgentTaskExecutionLog> logs)
    {
        foreach (var log in logs)
        {
            _logger.LogInformation("{Count} log lines of task event {Id}.", log.OutputLines.Count(), log.TaskEventId);
            _state.Logs.Enqueue(log);
        }
    }

    /// <summary>
    /// Streams a zip of the plug-in folder named by the command; the folder is the zip's first entry.
    /// </summary>
    /// <param name="command">The plug-in's command.</param>
    /// <param name="version">Requested version (the stand-in keeps one version a plug-in).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The zip's bytes in parts.</returns>
    public async IAsyncEnumerable<byte[]> LoadPlugin(
        string command,
        string? version,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var folder = Path.GetFullPath(Path.Combine(_settings.PluginsPath, command));
        _logger.LogInformation("Plug-in {Command} {Version} requested from {Folder}.", command, version, folder);

        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            archive.CreateEntry(command + "/");
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                var name = command + "/" + Path.GetRelativePath(folder, file).Replace('\\', '/');
                archive.CreateEntryFromFile(file, name);
            }
        }

        var bytes = zip.ToArray();
        for (var offset = 0; offset < bytes.Length; offset += 65536)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return bytes.AsSpan(offset, Math.Min(65536, bytes.Length - offset)).ToArray();
            await Task.Yield();
        }
    }
}
