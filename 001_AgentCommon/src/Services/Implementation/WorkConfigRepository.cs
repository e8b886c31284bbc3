/*
 * Holds the agent's work configurations: YAML scripts loaded from a local directory, and the set
 * chosen to start. The connection manager loads them, copies the local set into the start set and
 * calls StartAll. StartAll starts each configuration in the background through the task executor's
 * continuous mode. After StartAll the repository is locked, so later SetToStart and StartAll calls
 * do nothing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Configuration;
using Mapster;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.YamlEngine.Services;

namespace Agent.Common.Services.Implementation;

/// <inheritdoc />
public class WorkConfigRepository : IWorkConfigRepository
{
    private static readonly string[] _supportedExt = { ".yaml", ".yml" };
    /// <summary>
    /// Set by the first StartAll and never reset in this class.
    /// </summary>
    private bool _locked = false;

    private readonly ILogger<WorkConfigRepository> _logger;
    private readonly IOptions<Settings> _settings;
    private readonly ITaskExecutor _taskExecutor;
    private readonly IYamlEngine _yamlEngine;

    private readonly Dictionary<string, WorkConfigInfo> _workConfigsLocal = new();
    private readonly Dictionary<string, WorkConfigInfo> _workConfigsToStart = new();

    public WorkConfigRepository(ILogger<WorkConfigRepository> logger,
        IOptions<Settings> settings,
        ITaskExecutor taskExecutor,
        IYamlEngine yamlEngine)
    {
        _logger = logger;
        _settings = settings;
        _taskExecutor = taskExecutor;
        _yamlEngine = yamlEngine;
    }

    /// <inheritdoc />
    public IEnumerable<WorkConfigInfo> GetLocal() => _workConfigsLocal.Values;

    public IEnumerable<WorkConfigInfo> GetToStart() => _workConfigsToStart.Values;

    /// <inheritdoc />
    public async Task Load(CancellationToken cancellationToken)
    {
        var workConfigsDirectory = _settings.Value.WorkConfigs.Path;

        // A missing directory is not an error; nothing is loaded and the local set stays empty.
        if (!Directory.Exists(workConfigsDirectory)) return;

        _logger.LogInformation("Loading work configurations from {Path}...", workConfigsDirectory);

        // .yaml files are read before .yml files, and TryAdd keeps the first entry for a name, so
        // a.yaml wins over a.yml. A repeated Load adds only names not yet present.
        foreach (var supportedExt in _supportedExt)
        {
            var directoryInfo = new DirectoryInfo(workConfigsDirectory);
            var filePaths = directoryInfo.GetFiles($"*{supportedExt}")
                .OrderByDescending(f => f.LastWriteTime)
                .Select(f => f.FullName)
                .ToArray();

            foreach (var filePath in filePaths)
            {
                var name = Path.GetFileNameWithoutExtension(filePath);
                var yaml = await File.ReadAllTextAsync(filePath, cancellationToken);
                var workConfig = new WorkConfigInfo
                {
                    Name = name,
                    Script = yaml,
                    ScriptType = AgentTaskScriptTypes.Yaml,
                    UserspaceDomain = _settings.Value.BaseUri,
                    UserspaceId = -1
                };

                _workConfigsLocal.TryAdd(workConfig.Name, workConfig);
            }
        }

        _logger.LogInformation("{Count} work configurations were loaded.", _workConfigsLocal.Count);
    }

    /// <inheritdoc />
    public void StartAll()
    {
        // Only the first call starts anything, even if the start set was empty at that time.
        if (_locked) return;

        _locked = true;

        foreach (var workConfig in _workConfigsToStart.Values)
        {
            // Parsing runs synchronously before the task starts, so a script the engine rejects
            // throws out of StartAll here rather than through the logged continuation, and later
            // configurations are not started.
            _yamlEngine.ParseScript(workConfig.Script);

            var taskEvent = new AgentTaskEvent()
            {
                TaskInfo = workConfig.Adapt<AgentTaskInfo>(),
            };
            // The task is not awaited. An exception from ExecuteContinuously, such as a full-slots
            // error, is logged.
            Task.Run(() => _taskExecutor.ExecuteContinuously(taskEvent))
                .ContinueWith(x => _logger.LogError(x.Exception, "Work configuration {Name} could not be executed.", workConfig.Name),
                    TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    public void SetToStart(IEnumerable<WorkConfigInfo> workConfigs)
    {
        // Once locked, the start set cannot be replaced. Before that the set is replaced as a
        // whole, keeping the first entry for a duplicate name.
        if (_locked) return;

        _workConfigsToStart.Clear();
        foreach (var workConfig in workConfigs)
        {
            _workConfigsToStart.TryAdd(workConfig.Name, workConfig);
        }
    }

    /// <summary>
    /// Unlike SetToStart, this clears the set even after StartAll has locked the repository.
    /// </summary>
    public void ClearToStart() => _workConfigsToStart.Clear();
}
