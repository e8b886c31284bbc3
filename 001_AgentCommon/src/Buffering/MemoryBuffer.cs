using System.Collections.Concurrent;

namespace Agent.Common.Buffering;

/// <summary>
/// Holds the chunks waiting to be flushed and each buffer input's current chunk. ChunkManager keeps
/// the chunk count within BufferOptions.MaxChunksInMemory.
/// </summary>
public class MemoryBuffer
{
    private readonly ConcurrentDictionary<BufferChunk, byte> _chunks = new();
    private readonly ConcurrentDictionary<string, BufferChunk> _currentChunks = new();

    /// <summary>
    /// Gets the chunk the input with this name writes to, or null when it has none.
    /// </summary>
    public BufferChunk? GetCurrentChunk(string bufferInputName)
    {
        return _currentChunks.TryGetValue(bufferInputName, out var chunk) ? chunk : null;
    }

    /// <summary>
    /// Gets the number of chunks waiting to be flushed.
    /// </summary>
    public int GetChunkCount()
    {
        return _chunks.Count;
    }

    /// <summary>
    /// Adds a chunk to be flushed and makes it its input's current chunk.
    /// </summary>
    public void AddChunk(BufferChunk chunk)
    {
        _chunks[chunk] = 0;
        _currentChunks[chunk.BufferInputName] = chunk;
    }

    /// <summary>
    /// Stops the chunk being its input's current chunk; it stays in the buffer until flushed.
    /// </summary>
    public void RemoveCurrentChunk(BufferChunk chunk)
    {
        _currentChunks.TryRemove(new KeyValuePair<string, BufferChunk>(chunk.BufferInputName, chunk));
    }

    /// <summary>
    /// Gets a snapshot of the chunks waiting to be flushed.
    /// </summary>
    public IReadOnlyList<BufferChunk> GetChunks()
    {
        return _chunks.Keys.ToList();
    }

    /// <summary>
    /// Removes a flushed chunk from the buffer; an input may still hold it as its current chunk.
    /// </summary>
    public void RemoveChunk(BufferChunk chunk)
    {
        _chunks.TryRemove(chunk, out _);
    }
}
