// Stand-in for the maker's scheduler and stream data collector servers: what they received.
using System.Collections.Concurrent;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Scheduler.Logs;

namespace Scheduler;

/// <summary>
/// One chunk of stream data taken by the collector.
/// </summary>
/// <param name="StreamKey">Stream key of the chunk.</param>
/// <param name="MediaType">Media type of the chunk.</param>
/// <param name="Data">The chunk's data as UTF-8 text.</param>
public record StreamDataRecord(string StreamKey, string MediaType, string Data);

/// <summary>
/// Keeps everything the agents sent, in arrival order.
/// </summary>
public class SchedulerState
{
    /// <summary>
    /// Agents registered with the right key.
    /// </summary>
    public ConcurrentQueue<AgentInfo> Agents { get; } = new();

    /// <summary>
    /// Task results from <c>HandleTaskResult</c>.
    /// </summary>
    public ConcurrentQueue<AgentTaskResultEvent> Results { get; } = new();

    /// <summary>
    /// Task logs from <c>ReceiveLogs</c>.
    /// </summary>
    public ConcurrentQueue<AgentTaskExecutionLog> Logs { get; } = new();

    /// <summary>
    /// Chunks taken by <c>Aggregate</c>.
    /// </summary>
    public ConcurrentQueue<StreamDataRecord> StreamData { get; } = new();
}
