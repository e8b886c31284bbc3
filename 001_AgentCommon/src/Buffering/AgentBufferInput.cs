/*
 * Splits incoming bytes into records, joins records that span several writes, and adds finished
 * records to the current chunk taken from ChunkManager. With a non-empty separator, Write passes
 * the data to WriteWithSeparator, which cuts it into pieces. Without one, the whole array becomes
 * one complete record. WriteInternal joins each piece to the pending partial, applies the size and
 * json checks, and calls ChunkManager.Handle while holding the chunk's semaphore.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Models;
using Microsoft.Extensions.Logging;
using Ixtalor.Plugins.Abstractions.Models;
using Ixtalor.Plugins.Abstractions.Services;

namespace Agent.Common.Buffering;

internal class AgentBufferInput : BufferInput
{
    private readonly ChunkManager _chunkManager;
    private readonly ILogger<AgentBufferInput> _logger;

    /// <summary>
    /// Bytes of a record whose separator has not arrived yet. They are kept between Write calls,
    /// put in front of the next piece, and reset to empty when a record completes or is skipped.
    /// </summary>
    private byte[] _currentRecord = Array.Empty<byte>();

    public AgentBufferInput(
        BufferInputSettings settings,
        DataBuffer dataBuffer,
        ChunkManager chunkManager,
        ILogger<AgentBufferInput> logger)
        : base(settings, dataBuffer)
    {
        _chunkManager = chunkManager;
        _logger = logger;
    }

    /// <inheritdoc />
    public override async Task Write(byte[] data, CancellationToken cancellationToken = default)
    {
        try
        {
            if (Settings.Separator.Length > 0)
            {
                await WriteWithSeparator(data, cancellationToken);
                return;
            }

            await WriteInternal(data, true, cancellationToken);
        }
        catch (Exception exception)
        {
            // Errors from splitting, chunk lookup or handling stop here, so the caller gets no
            // exception.
            _logger.LogError(exception, "Error while writing data to buffer input {Name}.", Settings.Name);
        }
    }

    private async Task WriteWithSeparator(byte[] data, CancellationToken cancellationToken = default)
    {
        var buffer = data;
        var nextIndex = 0;
        
        while (buffer.Length > 0)
        {
            // The search runs on the original array from nextIndex, so indexes stay relative to
            // data. Example with separator "\n" and data "a\nb\nc": "a" and "b" are written as
            // complete, and "c" is written as incomplete and held until a later call brings its
            // separator.
            var delimiterIndex = ChunkHelper.IndexOf(data, Settings.Separator, nextIndex);
            if (delimiterIndex >= 0)
            {
                var length = delimiterIndex - nextIndex;
                buffer = data.AsSpan(nextIndex, length).ToArray();
            }

            // Adjacent separators give a zero-length complete piece, which still completes the
            // pending partial, or gives an empty record if there is none.
            await WriteInternal(buffer, delimiterIndex >= 0, cancellationToken);
            
            if (delimiterIndex == -1)
                break;

            nextIndex = delimiterIndex + Settings.Separator.Length;
            var len = data.Length - nextIndex;
            // If the data ends with a separator, the rest is empty and the loop stops without
            // writing it.
            buffer = data.AsSpan(nextIndex, len).ToArray();
        }
    }

    private async Task WriteInternal(byte[] data, bool complete = false, CancellationToken cancellationToken = default)
    {
        if (data.Length == 0 && !complete)
        {
            return;
        }

        // This checks only the new piece. The combined length with _currentRecord is checked
        // later, and only for incomplete records. A skipped piece drops the pending partial record
        // with it, so that partial is not joined to the next record.
        if (data.Length > Settings.ChunkSize)
        {
            _currentRecord = Array.Empty<byte>();
            _logger.LogWarning("Buffer record is larger than chunk size limit. Skipping record.");
            return;
        }
        
        // ForceFlush is handed to ChunkManager as a callback; this method does not call it itself.
        var chunk = await _chunkManager.GetCurrentChunk(Settings, () => ForceFlush(cancellationToken),
            cancellationToken);

        // The finally block releases the semaphore on every exit, including the early returns for
        // invalid json or an oversized partial, which skip Handle.
        await chunk.Semaphore.WaitAsync(cancellationToken);

        try
        {
            // A chunk that was already flushed is reused: its metainfo is refreshed and it is
            // registered with the manager again before new records go in.
            if (chunk.Flushed)
            {
                chunk.RefreshMetainfo();
                _chunkManager.AddChunk(chunk);
            }

            var record = new byte[_currentRecord.Length + data.Length];
            Buffer.BlockCopy(_currentRecord, 0, record, 0, _currentRecord.Length);
            Buffer.BlockCopy(data, 0, record, _currentRecord.Length, data.Length);
            
            if (complete)
            {
                _currentRecord = Array.Empty<byte>();

                if (Settings.Format == "json" && !ChunkHelper.IsValidJsonObject(record))
                {
                    _logger.LogWarning("Buffer record is not in format '{Format}' and will be ignored.",
                        Settings.Format);
                    return;
                }

                chunk.Records.Add(record);
            }
            else
            {
                _currentRecord = record;

                // Example with ChunkSize 10: a 6-byte partial plus a 5-byte incomplete piece makes
                // 11 bytes, so the partial is dropped.
                if (_currentRecord.Length > Settings.ChunkSize)
                {
                    _currentRecord = Array.Empty<byte>();
                    _logger.LogWarning("Record is incomplete and chunk size limit is already exceeded. Skipping record.");
                    return;
                }
            }

            await _chunkManager.Handle(Settings, chunk, cancellationToken);
        }
        finally
        {
            chunk.Semaphore.Release();
        }
    }
}
