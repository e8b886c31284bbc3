// Stand-in for the maker's package Ixtalor.Plugins.Abstractions: settings of a data buffer input.
namespace Ixtalor.Plugins.Abstractions.Models;

/// <summary>
/// Settings of one input of a <see cref="Services.DataBuffer"/>.
/// </summary>
public class BufferInputSettings
{
    /// <summary>
    /// Name of the input; a buffer keeps one input per name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Where records wait before they are sent; one of the buffer's buffer types (e.g. <c>memory</c>).
    /// </summary>
    public string BufferType { get; set; } = string.Empty;

    /// <summary>
    /// Format of the records; one of the buffer's formats (e.g. <c>json</c>).
    /// </summary>
    public string Format { get; set; } = string.Empty;

    /// <summary>
    /// Bytes that end a record in the written data; when empty, each write is one record.
    /// </summary>
    public byte[] Separator { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Largest size of a chunk of records, in bytes.
    /// </summary>
    public int ChunkSize { get; set; } = 1024 * 1024;

    /// <summary>
    /// Key of the stream the records are sent to.
    /// </summary>
    public string StreamKey { get; set; } = string.Empty;

    /// <summary>
    /// Optional handler applied to each record before it is sent; an empty result drops the record.
    /// </summary>
    public Func<byte[], Task<byte[]>>? HandleRecord { get; set; }
}
