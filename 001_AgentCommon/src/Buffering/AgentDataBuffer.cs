/*
 * Connects the plugin buffer abstraction to ChunkManager. It offers memory and filesystem
 * buffering with json or none formats, and builds one AgentBufferInput per input, each sharing the
 * same ChunkManager. Two timers start in the constructor: one flushes at the configured interval,
 * the other loads filesystem backlog every second. Both timers hand the base class's BufferInputs
 * dictionary to ChunkManager, and Dispose stops them.
 */
using Microsoft.Extensions.Logging;
using Agent.Common.Configuration;
using Microsoft.Extensions.Options;
using Ixtalor.Plugins.Abstractions.Models;
using Ixtalor.Plugins.Abstractions.Services;

namespace Agent.Common.Buffering;

public class AgentDataBuffer : DataBuffer, IDisposable
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ChunkManager _chunkManager;
    private readonly Timer _flushTimer;
    private readonly Timer _backlogTimer;

    protected override IEnumerable<string> BufferTypes =>
        new[]
        {
            BufferConstants.BufferTypes.Memory,
            BufferConstants.BufferTypes.FileSystem
        };

    protected override IEnumerable<string> Formats { get; } = new[]
    {
        BufferConstants.Formats.Json,
        BufferConstants.Formats.None
    };

    public AgentDataBuffer(ILoggerFactory loggerFactory,
        ChunkManager chunkManager,
        IOptions<Settings> settings)
    {
        _loggerFactory = loggerFactory;
        _chunkManager = chunkManager;
        // Due time and period are both FlushTime, so the first flush comes one interval after
        // construction. Ticks that overlap wait on ChunkManager's flush semaphore.
        _flushTimer = new Timer(async _ => await Flush(), null, settings.Value.Buffer.FlushTime,
            settings.Value.Buffer.FlushTime);
        // Backlog loading starts after 1000 ms and repeats every 1000 ms, independent of the flush
        // interval.
        _backlogTimer = new Timer(async _ => await LoadBacklog(), null, 1000, 1000);
    }

    public override BufferInput InitInput(BufferInputSettings settings)
    {
        return new AgentBufferInput(settings, this, _chunkManager, _loggerFactory.CreateLogger<AgentBufferInput>());
    }

    public IDictionary<string, BufferInput> GetBufferInputs()
    {
        return BufferInputs;
    }

    protected override Task Flush(CancellationToken cancellationToken = default)
    {
        // A flush sends chunks only for inputs present in BufferInputs; chunks of other inputs are
        // logged and discarded by ChunkManager.
        return _chunkManager.Flush(BufferInputs, cancellationToken);
    }

    private Task LoadBacklog(CancellationToken cancellationToken = default)
    {
        return _chunkManager.LoadBacklog(BufferInputs, cancellationToken);
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        _flushTimer?.Dispose();
        _backlogTimer?.Dispose();
    }
}
