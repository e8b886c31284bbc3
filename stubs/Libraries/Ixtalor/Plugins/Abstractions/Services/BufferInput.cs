// Stand-in for the maker's package Ixtalor.Plugins.Abstractions: an input of the host's data buffer.
using Ixtalor.Plugins.Abstractions.Models;

namespace Ixtalor.Plugins.Abstractions.Services;

/// <summary>
/// One named input of a <see cref="Services.DataBuffer"/>.
/// </summary>
public abstract class BufferInput
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BufferInput"/> class.
    /// </summary>
    /// <param name="settings">Settings of the input.</param>
    /// <param name="dataBuffer">The buffer the input belongs to.</param>
    protected BufferInput(BufferInputSettings settings, DataBuffer dataBuffer)
    {
        Settings = settings;
        DataBuffer = dataBuffer;
    }

    /// <summary>
    /// Settings of the input.
    /// </summary>
    public BufferInputSettings Settings { get; }

    /// <summary>
    /// The buffer the input belongs to.
    /// </summary>
    protected DataBuffer DataBuffer { get; }

    /// <summary>
    /// Writes data into the input.
    /// </summary>
    /// <param name="data">Data: one record, or records ended by <see cref="BufferInputSettings.Separator"/>.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public abstract Task Write(byte[] data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the buffer's records now.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task ForceFlush(CancellationToken cancellationToken = default)
    {
        return DataBuffer.Flush(cancellationToken);
    }
}
