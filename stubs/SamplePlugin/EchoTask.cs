// Stand-in for a third party's plug-in (command echo), built against the Ixtalor.Plugins contract only.
using System.Text.Json;
using Ixtalor.Plugins;
using Ixtalor.Plugins.Abstractions.Models;
using Ixtalor.Plugins.Abstractions.Services;
using Ixtalor.Plugins.Services;

namespace SamplePlugin;

/// <summary>
/// The <c>echo</c> plug-in: returns its <c>text</c> parameter as output <c>echo</c>; with a callback, calls it once for
/// each comma-separated item of <c>items</c>. When a <c>stream-key</c> is given, it also writes <c>text</c> as a JSON
/// record into an input of the host's <see cref="DataBuffer"/>, one input per stream key and buffer type; the buffer
/// type is the <c>buffer-type</c> parameter (<c>memory</c> when absent, or <c>filesystem</c>).
/// </summary>
public class EchoTask : IPluginTask
{
    private readonly IProxyServiceProvider? _proxyServiceProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="EchoTask"/> class.
    /// </summary>
    /// <param name="proxyServiceProvider">The host's services shared with plug-ins, when the host gives them.</param>
    public EchoTask(IProxyServiceProvider? proxyServiceProvider = null)
    {
        _proxyServiceProvider = proxyServiceProvider;
    }

    /// <inheritdoc />
    public string Command => "echo";

    /// <inheritdoc />
    public string Name => "Echo";

    /// <inheritdoc />
    public async Task<IDictionary<string, object>> Run(IDictionary<string, object> parameters,
        CancellationToken cancellationToken = default)
    {
        var text = GetText(parameters, "text");
        await WriteToStream(parameters, text, cancellationToken);
        return new Dictionary<string, object> { ["echo"] = text };
    }

    /// <inheritdoc />
    public async Task Run(IDictionary<string, object> parameters,
        Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback,
        CancellationToken cancellationToken = default)
    {
        await WriteToStream(parameters, GetText(parameters, "text"), cancellationToken);
        var items = GetText(parameters, "items")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await callback(new Dictionary<string, object> { ["echo"] = item });
        }
    }

    private static string GetText(IDictionary<string, object> parameters, string name)
    {
        return parameters.TryGetValue(name, out var value) ? value?.ToString() ?? string.Empty : string.Empty;
    }

    private async Task WriteToStream(IDictionary<string, object> parameters, string text,
        CancellationToken cancellationToken)
    {
        var streamKey = GetText(parameters, "stream-key");
        if (streamKey.Length == 0)
        {
            return;
        }

        var dataBuffer = _proxyServiceProvider?.GetService(typeof(DataBuffer)) as DataBuffer
                         ?? throw new InvalidOperationException("The host shares no DataBuffer with plug-ins.");
        var bufferType = GetText(parameters, "buffer-type") is { Length: > 0 } type ? type : "memory";
        var input = dataBuffer.GetInput(new BufferInputSettings
        {
            Name = $"echo-{streamKey}-{bufferType}",
            BufferType = bufferType,
            Format = "json",
            StreamKey = streamKey,
        });
        await input.Write(JsonSerializer.SerializeToUtf8Bytes(new { text }), cancellationToken);
    }
}
