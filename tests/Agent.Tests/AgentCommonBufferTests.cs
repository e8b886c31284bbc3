/*
 * Exercises the agent's data buffer through a host built on in-memory settings over a temporary
 * folder that belongs to one test. Inputs are taken from DataBuffer by name and fed UTF-8 bytes.
 * They are checked through the chunks MemoryBuffer holds and through the backlog chunks
 * FileSystemBuffer lists once ChunkManager has loaded them. Memory is capped at three chunks, and
 * the file-system test relies on that cap to push a chunk into the backlog. That test then builds
 * a second host over the same folder to check that the chunk files are read back.
 */
using System.Text;
using Agent.Common.Buffering;
using Agent.Common.DependencyInjection;
using Ixtalor.Plugins.Abstractions.Models;
using Ixtalor.Plugins.Abstractions.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Agent.Tests;

public class AgentCommonBufferTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, which Dispose
    /// removes with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("buf").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private IHost Build() => new HostBuilder()
        .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["BaseUri"] = "http://127.0.0.1:1", ["ApiKey"] = "key",
            ["FileStorage"] = Path.Combine(_dir, "storage"), ["WorkConfigs:Path"] = Path.Combine(_dir, "wc"),
            ["Plugins:CSharpPath"] = Path.Combine(_dir, "plugins"), ["Buffer:BufferPath"] = Path.Combine(_dir, "buf"),
            ["Buffer:FlushTime"] = "01:00:00", ["Buffer:MaxChunksInMemory"] = "3"
        }))
        .ConfigureServices()
        .Build();

    /// <summary>
    /// An empty separator string becomes an empty byte array. The name given here is the one chunks
    /// carry as BufferInputName, and the one GetCurrentChunk and the buffer's sub-folder use.
    /// </summary>
    private static BufferInput Input(IHost host, string name, string type, string format, string separator,
        int chunkSize) => host.Services.GetRequiredService<DataBuffer>().GetInput(new BufferInputSettings
    {
        Name = name, BufferType = type, Format = format, Separator = Encoding.UTF8.GetBytes(separator),
        ChunkSize = chunkSize
    });

    private static Task Write(BufferInput input, string data) => input.Write(Encoding.UTF8.GetBytes(data));

    private static string[] Texts(BufferChunk? chunk) =>
        chunk!.Records.Select(x => Encoding.UTF8.GetString(x)).ToArray();

    /// <summary>
    /// Loads the backlog for the inputs the buffer lists, then returns every backlogged record as
    /// text, sorted so the order of the files does not matter.
    /// </summary>
    private static async Task<string[]> LoadBacklog(IHost host)
    {
        var dataBuffer = (AgentDataBuffer)host.Services.GetRequiredService<DataBuffer>();
        await host.Services.GetRequiredService<ChunkManager>().LoadBacklog(dataBuffer.GetBufferInputs());
        return host.Services.GetRequiredService<FileSystemBuffer>().GetBacklogChunks()
            .SelectMany(Texts).Order().ToArray();
    }

    [Fact]
    public async Task MemoryInputsChunkRecords()
    {
        using var host = Build();
        var memory = host.Services.GetRequiredService<MemoryBuffer>();

        var json = Input(host, "j", "memory", "json", "\n", 64);
        // Traced against a chunk size of 64: a record split over two writes is joined, and "not
        // json" and "[1]" are dropped. The 65-character x line and the {"d": line padded with 65
        // y's are dropped as longer than a chunk, so only the four objects remain.
        await Write(json, "{\"a\":1}\n{\"b\":");
        await Write(json, "2}\nnot json\n[1]\n");
        await Write(json, new string('x', 65));
        await Write(json, "\n{\"c\":3}\n");
        await Write(json, "{\"d\":");
        await Write(json, new string('y', 65) + "\n{\"e\":5}\n");
        Assert.Equal(new[] { "{\"a\":1}", "{\"b\":2}", "{\"c\":3}", "{\"e\":5}" }, Texts(memory.GetCurrentChunk("j")));

        // With no format and no separator each write is one record. The first two fill the 10
        // bytes, the 11-byte one is dropped, and "abc" starts a new chunk.
        var none = Input(host, "n", "memory", "none", "", 10);
        foreach (var data in new[] { "12345", "67890", "too long ..", "abc" })
        {
            await Write(none, data);
        }

        Assert.Equal(new[] { "abc" }, Texts(memory.GetCurrentChunk("n")));
        var full = memory.GetChunks().Single(x => x.BufferInputName == "n" && x != memory.GetCurrentChunk("n"));
        Assert.Equal(new[] { "12345", "67890" }, Texts(full));
        // One chunk for j and two for n.
        Assert.Equal(3, memory.GetChunkCount());

        // No collector answers at this BaseUri, so every chunk stays for the next flush.
        var dataBuffer = (AgentDataBuffer)host.Services.GetRequiredService<DataBuffer>();
        await host.Services.GetRequiredService<ChunkManager>().Flush(dataBuffer.GetBufferInputs());
        Assert.Equal(3, memory.GetChunkCount());
        // The failed flush leaves the full chunk's records where they were.
        Assert.Equal(new[] { "12345", "67890" }, Texts(full));
    }

    [Fact]
    public async Task FileSystemChunksComeBackAfterRestart()
    {
        var records = new[] { "{\"k\":1}", new string('x', 25), new string('y', 25), new string('z', 25) };
        using (var host = Build())
        {
            var json = Input(host, "fj", "filesystem", "json", "", 1000);
            await Write(json, records[0]);
            await Write(json, "{bad");
            // Each record fills a 30-byte chunk; the third finds memory full and goes to a backlogged chunk.
            await Write(Input(host, "f", "filesystem", "none", "\n", 30), string.Join("\n", records[1..]) + "\n");

            var chunks = host.Services.GetRequiredService<MemoryBuffer>().GetChunks();
            // Memory holds fj's chunk and two of f's, and each has its own file.
            Assert.Equal(3, chunks.Count);
            Assert.All(chunks, x => Assert.True(File.Exists(x.FilePath)));
            Assert.Single(Directory.GetFiles(Path.Combine(_dir, "buf", "fj")));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(_dir, "buf", "f")).Length);
            Assert.Equal(new[] { records[3] }, await LoadBacklog(host));
        }

        using (var host = Build())
        {
            Input(host, "fj", "filesystem", "json", "", 1000);
            Input(host, "f", "filesystem", "none", "\n", 30);
            // The inputs are registered first so the buffer lists them for LoadBacklog. Every
            // record written earlier, including those last held in memory, comes back in a
            // backlogged chunk.
            Assert.Equal(records.Order().ToArray(), await LoadBacklog(host));
            Assert.All(host.Services.GetRequiredService<FileSystemBuffer>().GetBacklogChunks(),
                x => Assert.True(x.Backlogged && File.Exists(x.FilePath)));
        }
    }
}
