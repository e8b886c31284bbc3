using Agent.Common.Configuration;
using Ixtalor.Plugins.Abstractions.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ProtoBuf;

namespace Agent.Common.Buffering;

/// <summary>
/// Keeps chunks of filesystem inputs on disk, one file per chunk under BufferPath/&lt;input name&gt;/,
/// and reads back as backlog the files no live chunk holds.
/// </summary>
public class FileSystemBuffer
{
    private const string ChunkFileExtension = ".chunk";

    private readonly MemoryBuffer _memoryBuffer;
    private readonly BufferOptions _bufferOptions;
    private readonly ILogger<FileSystemBuffer> _logger;
    private readonly object _lock = new();
    private readonly SemaphoreSlim _loadSemaphore = new(1, 1);
    private readonly Dictionary<string, BufferChunk> _currentBacklogChunks = new();
    private readonly HashSet<BufferChunk> _backlogChunks = new();

    /// <summary>
    /// Files of sent backlog chunks between their removal from the backlog and their deletion.
    /// </summary>
    private readonly HashSet<string> _removedPaths = new();

    private long _totalSize;
    private long _backlogTotalSize;

    /// <summary>
    /// Creates the buffer and counts the chunk files already under BufferPath.
    /// </summary>
    public FileSystemBuffer(MemoryBuffer memoryBuffer, IOptions<Settings> settings, ILogger<FileSystemBuffer> logger)
    {
        _memoryBuffer = memoryBuffer;
        _bufferOptions = settings.Value.Buffer;
        _logger = logger;

        // Files left by an earlier run are on disk too.
        if (Directory.Exists(_bufferOptions.BufferPath))
        {
            _totalSize = new DirectoryInfo(_bufferOptions.BufferPath)
                .GetFiles("*" + ChunkFileExtension, SearchOption.AllDirectories)
                .Sum(x => x.Length);
        }
    }

    /// <summary>
    /// Writes the chunk to its file, unless that would take the bytes on disk over BufferTotalLimitSize.
    /// </summary>
    public async Task Dump(BufferChunk chunk, CancellationToken cancellationToken = default)
    {
        // A new backlogged chunk counts as current before its file exists, so LoadBacklogChunks
        // never takes that file for a left one.
        if (chunk.Backlogged)
        {
            AddCurrentBacklogChunk(chunk);
        }

        using var stream = new MemoryStream();
        Serializer.Serialize(stream, chunk);
        var bytes = stream.ToArray();

        lock (_lock)
        {
            if (_totalSize - chunk.FileLength + bytes.Length > _bufferOptions.BufferTotalLimitSize)
            {
                _logger.LogWarning("Buffer total size limit {Limit} exceeded. Chunk of {BufferInputName} is not dumped.",
                    _bufferOptions.BufferTotalLimitSize, chunk.BufferInputName);
                return;
            }
        }

        var path = chunk.FilePath ?? Path.Combine(_bufferOptions.BufferPath, chunk.BufferInputName,
            chunk.Id.ToString("N") + ChunkFileExtension);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);

        var oldLength = chunk.FileLength;
        chunk.SetFileInfo(new FileInfo(path));
        lock (_lock)
        {
            _totalSize += chunk.FileLength - oldLength;
        }
    }

    /// <summary>
    /// Lowers the bytes on disk by a sent chunk's size.
    /// </summary>
    public void SubstractTotalSize(long size)
    {
        lock (_lock)
        {
            _totalSize = Math.Max(0, _totalSize - size);
        }
    }

    /// <summary>
    /// Raises the bytes of buffered chunks held in memory.
    /// </summary>
    public void AddBacklogTotalSize(long size)
    {
        lock (_lock)
        {
            _backlogTotalSize += size;
        }
    }

    /// <summary>
    /// Lowers the bytes of buffered chunks held in memory.
    /// </summary>
    public void SubstractBacklogTotalSize(long size)
    {
        lock (_lock)
        {
            _backlogTotalSize = Math.Max(0, _backlogTotalSize - size);
        }
    }

    /// <summary>
    /// Gets the backlogged chunk the input with this name writes to while memory is full, or null.
    /// </summary>
    public BufferChunk? GetCurrentBacklogChunk(string bufferInputName)
    {
        lock (_lock)
        {
            return _currentBacklogChunks.GetValueOrDefault(bufferInputName);
        }
    }

    /// <summary>
    /// Makes the backlogged chunk its input's current backlogged chunk.
    /// </summary>
    public void AddCurrentBacklogChunk(BufferChunk chunk)
    {
        lock (_lock)
        {
            _currentBacklogChunks[chunk.BufferInputName] = chunk;
        }
    }

    /// <summary>
    /// Stops a filled chunk being its input's current backlogged chunk, so its file is loaded as backlog.
    /// </summary>
    public void RemoveCurrentBacklogChunk(BufferChunk chunk)
    {
        lock (_lock)
        {
            if (_currentBacklogChunks.GetValueOrDefault(chunk.BufferInputName) == chunk)
            {
                _currentBacklogChunks.Remove(chunk.BufferInputName);
            }
        }
    }

    /// <summary>
    /// Gets a snapshot of the backlogged chunks loaded from disk.
    /// </summary>
    public IReadOnlyList<BufferChunk> GetBacklogChunks()
    {
        lock (_lock)
        {
            return _backlogChunks.ToList();
        }
    }

    /// <summary>
    /// Removes a sent chunk from the backlog; its file is deleted by the caller.
    /// </summary>
    public void RemoveBacklogChunk(BufferChunk chunk)
    {
        lock (_lock)
        {
            if (_backlogChunks.Remove(chunk) && chunk.FilePath != null)
            {
                _removedPaths.Add(chunk.FilePath);
            }
        }
    }

    /// <summary>
    /// Reads back, as backlogged chunks, the files of filesystem inputs that no live chunk holds,
    /// oldest first, while the backlog held in memory stays within BacklogMemoryLimit.
    /// </summary>
    public async Task LoadBacklogChunks(IDictionary<string, BufferInput> bufferInputs,
        CancellationToken cancellationToken = default)
    {
        await _loadSemaphore.WaitAsync(cancellationToken);
        try
        {
            // Files are listed before the held paths are taken, so a chunk made in between is held.
            var files = bufferInputs.ToArray()
                .Where(x => x.Value.Settings.BufferType == BufferConstants.BufferTypes.FileSystem)
                .Select(x => (Name: x.Key, Directory: new DirectoryInfo(Path.Combine(_bufferOptions.BufferPath, x.Key))))
                .Where(x => x.Directory.Exists)
                .SelectMany(x => x.Directory.GetFiles("*" + ChunkFileExtension).Select(f => (x.Name, File: f)))
                .OrderBy(x => x.File.LastWriteTimeUtc)
                .ToList();

            HashSet<string> heldPaths;
            lock (_lock)
            {
                // A backlogged chunk that a flush dropped unsent is let go, so its file is read again.
                _backlogChunks.RemoveWhere(x => x.Flushed);
                heldPaths = _memoryBuffer.GetChunks()
                    .Concat(bufferInputs.Keys.ToArray().Select(_memoryBuffer.GetCurrentChunk))
                    .Concat(_currentBacklogChunks.Values)
                    .Concat(_backlogChunks)
                    .Select(x => x?.FilePath)
                    .OfType<string>()
                    .Concat(_removedPaths)
                    .ToHashSet();
                _removedPaths.RemoveWhere(x => !File.Exists(x));
            }

            foreach (var (name, file) in files)
            {
                if (heldPaths.Contains(file.FullName))
                {
                    continue;
                }

                lock (_lock)
                {
                    if (_backlogTotalSize + file.Length > _bufferOptions.BacklogMemoryLimit)
                    {
                        _logger.LogDebug("Backlog memory limit {Limit} reached.", _bufferOptions.BacklogMemoryLimit);
                        return;
                    }
                }

                BufferChunk chunk;
                try
                {
                    var bytes = await File.ReadAllBytesAsync(file.FullName, cancellationToken);
                    chunk = Serializer.Deserialize<BufferChunk>(new MemoryStream(bytes));
                }
                catch (Exception exception) when (exception is IOException or ProtoException)
                {
                    _logger.LogWarning(exception, "Buffer file {Path} can't be read.", file.FullName);
                    continue;
                }

                chunk.BufferInputName = name;
                chunk.Backlogged = true;
                chunk.SetFileInfo(file);
                lock (_lock)
                {
                    _backlogChunks.Add(chunk);
                    _backlogTotalSize += chunk.Size;
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The timer that calls this has no one to rethrow to.
            _logger.LogError(exception, "Error while loading backlog chunks.");
        }
        finally
        {
            _loadSemaphore.Release();
        }
    }
}
