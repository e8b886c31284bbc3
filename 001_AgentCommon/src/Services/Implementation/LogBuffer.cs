/*
 * Collects log lines per task event in two separate forms: line lists that FetchLogs drains for
 * upload, and aggregated text that GetOutput takes out once.
 */
namespace Agent.Common.Services.Implementation;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Extensions;
using Ixtalor.Core.Models.Agents.Scheduler.Logs;

/// <summary>
/// Буфер логов.
/// </summary>
public class LogBuffer : ILogBuffer
{
    /// <summary>
    /// The semaphore is static, so FetchLogs calls are serialized across every LogBuffer instance.
    /// </summary>
    private static readonly SemaphoreSlim _semaphore = new(1, 1);

    private readonly ConcurrentDictionary<Guid, IEnumerable<AgentTaskExecutionLogLine>> _logs = new();
    private readonly ConcurrentDictionary<Guid, string> _aggregatedLogs = new();

    /// <inheritdoc/>
    public void AddLog(Guid taskEventId, string log, AgentTaskExecutionLogLineTypes type)
    {
        AddLogs(taskEventId, new[] { new AgentTaskExecutionLogLine { Type = type, Value = log } });
    }

    /// <inheritdoc/>
    public void AddLogs(Guid taskEventId, IEnumerable<AgentTaskExecutionLogLine> logs)
    {
        // New lines are appended after the existing ones, and ToList fixes the combined list at
        // this point.
        _logs.AddOrUpdate(taskEventId, logs, (id, values) => values.Concat(logs).ToList());

        // Each line becomes "[type] value". Two lines give two such lines joined with
        // Environment.NewLine, appended to any earlier output.
        var aggregatedLog = string.Join(
            Environment.NewLine,
            logs.Select(x => $"[{x.Type.Convert()}] {x.Value}"));

        _aggregatedLogs.AddOrUpdate(taskEventId, aggregatedLog, (id, output) => string.Join(Environment.NewLine, output, aggregatedLog));
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<AgentTaskExecutionLog>> FetchLogs()
    {
        await _semaphore.WaitAsync();

        try
        {
            // Each entry is taken out as it is read, so lines added meanwhile stay for the next fetch.
            var logs = _logs.Keys.Select(x => new AgentTaskExecutionLog
            {
                TaskEventId = x,
                OutputLines = _logs.TryRemove(x, out var lines) ? lines : Enumerable.Empty<AgentTaskExecutionLogLine>(),
            })
            .ToList();

            return logs;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <inheritdoc/>
    public string GetOutput(Guid taskEventId)
    {
        // The output is removed as it is read, so a second call for the same id returns an empty
        // string.
        if (!_aggregatedLogs.TryRemove(taskEventId, out var output))
        {
            return string.Empty;
        }

        return output;
    }
}
