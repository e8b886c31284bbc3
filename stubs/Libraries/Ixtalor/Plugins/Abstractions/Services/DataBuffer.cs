// Stand-in for the maker's package Ixtalor.Plugins.Abstractions: the host's data buffer plug-ins write into.
using System.Collections.Concurrent;
using Ixtalor.Plugins.Abstractions.Models;

namespace Ixtalor.Plugins.Abstractions.Services;

/// <summary>
/// A buffer of records that the host sends on; plug-ins write into its inputs.
/// </summary>
public abstract class DataBuffer
{
    /// <summary>
    /// The inputs made so far, by name.
    /// </summary>
    protected IDictionary<string, BufferInput> BufferInputs { get; } = new ConcurrentDictionary<string, BufferInput>();

    /// <summary>
    /// Buffer types an input may have.
    /// </summary>
    protected abstract IEnumerable<string> BufferTypes { get; }

    /// <summary>
    /// Formats an input may have.
    /// </summary>
    protected abstract IEnumerable<string> Formats { get; }

    /// <summary>
    /// Gets the input with the settings' name, making it on first use.
    /// </summary>
    /// <param name="settings">Settings of the input.</param>
    /// <exception cref="ArgumentException">The buffer type or format is not one of this buffer's.</exception>
    public BufferInput GetInput(BufferInputSettings settings)
    {
        if (!BufferTypes.Contains(settings.BufferType))
        {
            throw new ArgumentException($"Buffer type '{settings.BufferType}' is not supported.", nameof(settings));
        }

        if (!Formats.Contains(settings.Format))
        {
            throw new ArgumentException($"Format '{settings.Format}' is not supported.", nameof(settings));
        }

        lock (BufferInputs)
        {
            if (!BufferInputs.TryGetValue(settings.Name, out var input))
            {
                input = InitInput(settings);
                BufferInputs[settings.Name] = input;
            }

            return input;
        }
    }

    /// <summary>
    /// Makes a new input with the settings.
    /// </summary>
    /// <param name="settings">Settings of the input.</param>
    public abstract BufferInput InitInput(BufferInputSettings settings);

    /// <summary>
    /// Sends the buffered records of all inputs.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    protected internal abstract Task Flush(CancellationToken cancellationToken = default);
}
