/*
 * Holds a batch of raw records for one buffer input. Only Version, CreatedAt and Records are
 * protobuf-serialized; file location, flags, Id, input name and the per-chunk semaphore exist only
 * in memory.
 */
using System.Buffers;
using ProtoBuf;
using Ixtalor.Plugins.Abstractions.Models;

namespace Agent.Common.Buffering;

[ProtoContract]
public class BufferChunk
{
    [ProtoMember(1)] public byte Version { get; set; } = 1;
    [ProtoMember(2)] public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    [ProtoMember(3)] public List<byte[]> Records { get; set; } = new();
    /// <summary>
    /// Prefers the dumped file length over the in-memory total. E.g. with a 512-byte file and 300
    /// bytes of records, Size is 512; after RemoveFile resets FileLength to 0, it falls back to
    /// 300.
    /// </summary>
    public long Size => FileLength > 0 ? FileLength : Records.Sum(x => x.Length);
    public string? FilePath { get; set; }
    public long FileLength { get; set; }
    public bool Backlogged { get; set; }
    public bool Flushed { get; set; }

    public BufferChunk()
    {
    }

    public BufferChunk(BufferInputSettings bufferInputSettings)
    {
        BufferInputName = bufferInputSettings.Name;
    }

    public Guid Id { get; set; } = Guid.NewGuid();
    public string BufferInputName { get; set; } = string.Empty;
    /// <summary>
    /// ChunkManager.Flush holds this for the whole time one chunk is being sent.
    /// </summary>
    public SemaphoreSlim Semaphore { get; } = new(1, 1);

    public void SetFileInfo(FileInfo fileInfo)
    {
        (FilePath, FileLength) = (fileInfo.FullName, fileInfo.Length);
    }

    public void RemoveFile()
    {
        if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
        {
            File.Delete(FilePath);
        }

        FilePath = null;
        FileLength = 0;
    }

    /// <summary>
    /// Clears records but keeps file info; ChunkManager deletes the file separately, only once the
    /// collector accepts the chunk.
    /// </summary>
    public void Flush()
    {
        Records.Clear();
        Flushed = true;
    }

    /// <summary>
    /// Gives the chunk a fresh Id and timestamp and clears Flushed, so a reused instance sorts by
    /// its new creation time when flushed.
    /// </summary>
    public void RefreshMetainfo()
    {
        Id = Guid.NewGuid();
        CreatedAt = DateTime.UtcNow;
        Flushed = false;
    }
}
