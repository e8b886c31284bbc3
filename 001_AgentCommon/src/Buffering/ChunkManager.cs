/*
 * Manages chunks across the memory and filesystem buffers and sends them to the stream data
 * collector over one duplex gRPC call per flush. GetCurrentChunk either reuses an input's open
 * chunk or, at the memory chunk limit, forces a flush or falls back to a backlog chunk; otherwise
 * it registers a new chunk. Handle then dumps filesystem chunks and retires chunks that reached
 * ChunkSize. Flush is serialized by one semaphore and sends non-empty chunks oldest first, one
 * request and one response per chunk, adjusting the buffers' size totals as chunks leave.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Agent.Common.Configuration;
using Microsoft.Extensions.Options;
using Ixtalor.Cl.Models.StreamDataCollector.Grpc;
using Ixtalor.Plugins.Abstractions.Models;
using Ixtalor.Plugins.Abstractions.Services;

namespace Agent.Common.Buffering;

public class ChunkManager
{
    private readonly MemoryBuffer _memoryBuffer;
    private readonly FileSystemBuffer _fileSystemBuffer;
    private readonly ILogger<ChunkManager> _logger;
    private readonly BufferOptions _bufferOptions;
    private readonly StreamDataCollectorService.StreamDataCollectorServiceClient _streamDataCollectorServiceClient;
    private readonly SemaphoreSlim _flushSemaphore = new(1, 1);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _currentSemaphores = new();

    public ChunkManager(MemoryBuffer memoryBuffer, FileSystemBuffer fileSystemBuffer, ILogger<ChunkManager> logger,
        IOptions<Settings> settings, StreamDataCollectorService.StreamDataCollectorServiceClient streamDataCollectorServiceClient)
    {
        _memoryBuffer = memoryBuffer;
        _fileSystemBuffer = fileSystemBuffer;
        _logger = logger;
        _bufferOptions = settings.Value.Buffer;
        _streamDataCollectorServiceClient = streamDataCollectorServiceClient;
    }

    public async Task<BufferChunk> GetCurrentChunk(BufferInputSettings settings, Func<Task> forceFlush,
        CancellationToken cancellationToken)
    {
        // One semaphore per input name, so concurrent callers for one input agree on its current
        // chunk while different inputs proceed in parallel. A newly built semaphore is dropped if
        // another thread already added one.
        var semaphore = _currentSemaphores.GetOrAdd(settings.Name, new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken);
        try
        {
            var chunk = _memoryBuffer.GetCurrentChunk(settings.Name);
            if (chunk != null)
            {
                // Reusing a filesystem input's current chunk takes its size out of the backlog
                // total, because Handle adds the size back after the next dump; memory inputs
                // never add theirs.
                if (BufferConstants.BufferTypes.FileSystem == settings.BufferType)
                {
                    _fileSystemBuffer.SubstractBacklogTotalSize(chunk.Size);
                }

                return chunk;
            }

            // At MaxChunksInMemory, memory inputs force a flush and then still get a new chunk
            // below. Filesystem inputs instead keep filling their backlog chunk, or a new one
            // marked Backlogged, which is not added to memory.
            if (!CheckChunkCount())
            {
                if (BufferConstants.BufferTypes.Memory == settings.BufferType)
                {
                    await forceFlush();
                }

                if (BufferConstants.BufferTypes.FileSystem == settings.BufferType)
                {
                    chunk = _fileSystemBuffer.GetCurrentBacklogChunk(settings.Name)
                            ?? new BufferChunk(settings) { Backlogged = true };
                    return chunk;
                }
            }

            chunk = new BufferChunk(settings);
            AddChunk(chunk);

            return chunk;
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// E.g. with MaxChunksInMemory 10 and 10 chunks held, this logs a warning and returns false.
    /// </summary>
    public bool CheckChunkCount()
    {
        if (_memoryBuffer.GetChunkCount() >= _bufferOptions.MaxChunksInMemory)
        {
            _logger.LogWarning("Max chunks in memory limit exceeded.");
            return false;
        }

        return true;
    }

    public void AddChunk(BufferChunk chunk)
    {
        _memoryBuffer.AddChunk(chunk);
    }

    public async Task Handle(BufferInputSettings settings, BufferChunk chunk, CancellationToken cancellationToken = default)
    {
        // Memory inputs keep their chunks in memory only, so nothing is written here for them.
        switch (settings.BufferType)
        {
            case BufferConstants.BufferTypes.Memory:
                break;
            case BufferConstants.BufferTypes.FileSystem:
                // Each call dumps the chunk. A regular chunk's size is then added back to the
                // backlog total, balancing the subtraction in GetCurrentChunk, while a backlogged
                // chunk is stored as the input's current backlog chunk.
                await _fileSystemBuffer.Dump(chunk, cancellationToken);

                if (chunk.Backlogged)
                {
                    _fileSystemBuffer.AddCurrentBacklogChunk(chunk);
                }
                else
                {
                    _fileSystemBuffer.AddBacklogTotalSize(chunk.Size);
                }

                if (chunk.Size >= settings.ChunkSize)
                {
                    _fileSystemBuffer.RemoveCurrentBacklogChunk(chunk);
                }

                break;
        }

        // The check is >=, so a chunk exactly at the limit is retired too: e.g. ChunkSize 1000
        // with Size 1000 removes it as current.
        if (chunk.Size >= settings.ChunkSize)
        {
            _memoryBuffer.RemoveCurrentChunk(chunk);
        }
    }

    public async Task LoadBacklog(IDictionary<string, BufferInput> bufferInputs,
        CancellationToken cancellationToken = default)
    {
        await _fileSystemBuffer.LoadBacklogChunks(bufferInputs, cancellationToken);
    }

    public async Task Flush(IDictionary<string, BufferInput> bufferInputs,
        CancellationToken cancellationToken = default)
    {
        // With no inputs, no chunk could be matched to a stream key, so the method returns before
        // taking the semaphore.
        if (bufferInputs.Count == 0)
        {
            return;
        }

        // Serializes flushes, because the timer can fire again while a previous flush is still
        // sending.
        await _flushSemaphore.WaitAsync(cancellationToken);
        try
        {
            var memChunks = _memoryBuffer.GetChunks();
            var backlogChunks = _fileSystemBuffer.GetBacklogChunks();

            // Memory and backlog chunks are merged and sent oldest first; chunks with no records
            // are left out, so they are neither sent nor removed here.
            var chunksToFlush = memChunks
                .Concat(backlogChunks)
                .Where(x => x.Records.Count > 0)
                .OrderBy(x => x.CreatedAt)
                .ToList();

            if (chunksToFlush.Count == 0)
            {
                return;
            }

            var memCount = 0;
            var backlogCount = 0;

            _logger.LogInformation("Flushing chunks...");

            // One bidirectional call carries every chunk of this flush and is disposed when the
            // method returns.
            using var call = _streamDataCollectorServiceClient.Aggregate(cancellationToken: cancellationToken);
            foreach (var chunk in chunksToFlush)
            {
                // This wait sits outside the per-chunk try, so a cancellation here ends the whole
                // flush.
                await chunk.Semaphore.WaitAsync(cancellationToken);
                var chunkSize = chunk.Size;
                // Set once the chunk is written to the call and cleared when the collector answers
                // Ok; a chunk still unsent at the end is kept for the next flush.
                var unsent = false;

                try
                {
                    // Because unsent is still false here, the finally block clears such a chunk
                    // and removes it from memory without sending it.
                    if (!bufferInputs.TryGetValue(chunk.BufferInputName, out var bufferInput))
                    {
                        _logger.LogError(
                            "Chunk buffer input with name {BufferInputName} is not found. Check if it is configured correctly.",
                            chunk.BufferInputName);

                        continue;
                    }

                    var bufferInputSettings = bufferInput.Settings;
                    var handler = bufferInputSettings.HandleRecord;

                    var records = new List<byte[]>();

                    // Each record first passes through the input's optional HandleRecord
                    // transform; a record that ends up empty is dropped.
                    for (var i = 0; i < chunk.Records.Count; i++)
                    {
                        var record = chunk.Records[i];

                        if (handler != null)
                        {
                            record = await handler(record);
                        }

                        if (record.Length == 0)
                        {
                            _logger.LogWarning("Chunk record is empty and will be skipped.");
                            continue;
                        }

                        // With format none, a record that is not a JSON object is wrapped as a
                        // data field, e.g. hello becomes {"data":"hello"}; json-format records are
                        // passed on unchecked.
                        if (bufferInputSettings.Format == BufferConstants.Formats.None &&
                            !ChunkHelper.IsValidJsonObject(record))
                        {
                            record = JsonSerializer.SerializeToUtf8Bytes(
                                new { data = System.Text.Encoding.UTF8.GetString(record) });
                        }

                        records.Add(record);
                    }

                    // If every record was dropped, nothing is sent, and the finally block discards
                    // the chunk as handled.
                    if (records.Count == 0)
                    {
                        continue;
                    }

                    var resultBytes = ChunkHelper.ToBinaryJson(records);

                    var request = new StreamLogDataRequest
                    {
                        StreamKey = bufferInputSettings.StreamKey,
                        MediaType = "application/json",
                        Data = Google.Protobuf.UnsafeByteOperations.UnsafeWrap(resultBytes)
                    };

                    unsent = true;
                    await call.RequestStream.WriteAsync(request, cancellationToken);
                    // If the response stream ends early, the chunk stays unsent.
                    if (await call.ResponseStream.MoveNext(cancellationToken))
                    {
                        // Exactly one response is read per request, so the collector must answer
                        // each chunk before the next one is written.
                        var response = call.ResponseStream.Current;
                        if (response.Status != StreamDataCollectorStatuses.Ok)
                        {
                            _logger.LogError(
                                "Error while sending data: {Message}",
                                response.Message);

                            // A rejected chunk is kept and sent again by the next flush.
                            continue;
                        }

                        unsent = false;
                        // On Ok the chunk leaves the backlog list, its file is deleted and its
                        // size leaves the overall total; the finally block then also clears it
                        // from memory and from the backlog total.
                        _fileSystemBuffer.RemoveBacklogChunk(chunk);
                        chunk.RemoveFile();

                        _fileSystemBuffer.SubstractTotalSize(chunkSize);

                        if (chunk.Backlogged)
                        {
                            // These counters only feed the debug summary below.
                            backlogCount++;
                        }
                        else
                        {
                            memCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one chunk is logged and the loop moves on; if it came after the
                    // write, unsent stays true and the chunk is kept for the next flush.
                    _logger.LogError(ex, "Error while flushing chunk.");
                }
                finally
                {
                    // A sent or skipped chunk leaves the memory buffer; chunkSize was read before
                    // RemoveFile could change Size.
                    if (!unsent)
                    {
                        chunk.Flush();

                        _memoryBuffer.RemoveChunk(chunk);

                        _fileSystemBuffer.SubstractBacklogTotalSize(
                            chunkSize);
                    }

                    chunk.Semaphore.Release();
                }
            }

            // Completing the request stream tells the collector no more chunks follow; any further
            // response is unexpected and is only logged.
            await call.RequestStream.CompleteAsync();

            if (await call.ResponseStream.MoveNext(cancellationToken))
            {
                _logger.LogWarning("Response stream is not finished.");
            }

            _logger.LogDebug(
                "Total chunks flushed: {TotalChunks} (memory: {MemoryChunks}, backlog: {BacklogChunks}).",
                memCount + backlogCount, memCount, backlogCount);
        }
        catch (Exception ex)
        {
            // Failures outside per-chunk handling, such as opening or completing the call or
            // cancellation while waiting on a chunk, end this flush; chunks not yet reached wait
            // for the next tick.
            _logger.LogCritical(ex, "Error while flushing chunks.");
        }
        finally
        {
            _flushSemaphore.Release();
        }
    }
}
