/*
 * Tests the agent's common library through a host built from in-memory settings, with every path
 * under one temporary folder. It runs small YAML task scripts whose steps are shell commands
 * (echo, sleep, head, tr, a redirect to stderr), so a Unix-like shell is needed. Covered are
 * execution results, timeouts, slots and cancellation, task log capture, loading and starting work
 * configs, picking a connection manager by API version, metrics counters, and the exit of the
 * agent program when it cannot start. A final test checks several public helpers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Agent.Common.Configuration;
using Agent.Common.DependencyInjection;
using Agent.Common.Exceptions;
using Agent.Common.Extensions;
using Agent.Common.Helpers;
using Agent.Common.Metrics;
using Agent.Common.Models;
using Agent.Common.Services;
using Agent.Common.Services.Implementation;
using Agent.Common.Services.Implementation.ConnectionManagers;
using App.Metrics;
using App.Metrics.Reporting.Http;
using App.Metrics.Reporting.InfluxDB;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Scheduler.Logs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests;

public sealed class AgentCommonTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("agent-common-").FullName;
    /// <summary>
    /// Keeps the last host built so Dispose can dispose it. Each test builds at most one.
    /// </summary>
    private IHost? _host;

    public void Dispose()
    {
        _host?.Dispose();
        // An IOException while deleting the folder is swallowed so cleanup cannot fail a test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// The extra pairs are applied after the defaults, so a pair with a default's key replaces it
    /// and any other key is added.
    /// </summary>
    private IServiceProvider Host(params (string Key, string Value)[] extra)
    {
        var settings = new Dictionary<string, string?>
        {
            ["BaseUri"] = "http://127.0.0.1:1/",
            ["ApiKey"] = "key",
            ["FileStorage"] = Path.Combine(_dir, "storage"),
            ["WorkConfigs:Path"] = Path.Combine(_dir, "configs"),
            ["Plugins:CSharpPath"] = Path.Combine(_dir, "plugins"),
            ["Buffer:BufferPath"] = Path.Combine(_dir, "buffer"),
        };
        foreach (var (key, value) in extra) settings[key] = value;
        _host = new HostBuilder()
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(settings))
            .ConfigureServices()
            .Build();
        return _host.Services;
    }

    /// <summary>
    /// The nested initializers set properties on the TaskInfo and GlobalStorage objects the event
    /// already has. Everything else keeps its default.
    /// </summary>
    private static AgentTaskEvent TaskEvent(string script, string? storage = null) => new()
    {
        TaskInfo = { Script = script, ScriptType = AgentTaskScriptTypes.Yaml, GlobalStorage = { Value = storage } }
    };

    /// <summary>
    /// Builds one job named j with a step per command, named s0, s1 and so on. For example,
    /// Jobs("echo 1") gives a single step s0 whose run line is echo 1.
    /// </summary>
    private static string Jobs(params string[] runs) =>
        "jobs:\n  - name: j\n    steps:\n" + string.Concat(runs.Select((r, i) => $"      - name: s{i}\n        run: {r}\n"));

    [Fact]
    public async Task Execute_RunsYamlTask()
    {
        var executor = Host().GetRequiredService<ITaskExecutor>();
        var ev = TaskEvent("""
            jobs:
              - name: greet
                steps:
                  - name: say
                    run: echo "hi ${{ vars.who }} ${{ vars.p }}"
                    outputs:
                      said: ${{ _outputs.shell }}
                  - name: long
                    run: head -c 1500 /dev/zero | tr '\0' a
                store:
                  last: ${{ outputs.said }}
                artifacts:
                  - name: report
                    data: ${{ outputs.said }}
            """);
        // The variable p is given as "lost", but the assertions expect "x" from the holder's
        // parameters, so the parameter wins over the variable of the same name.
        ev.TaskInfo.Variables = new[] { new AgentTaskVariable("who", "world"), new AgentTaskVariable("p", "lost") };
        ev.TaskInfo.HolderInfo.Parameters = JObject.Parse("""{"p":"x"}""");

        var result = await executor.Execute(ev);

        Assert.Equal(AgentTaskExecutingStatuses.Success, result.Status);
        // The second step writes 1500 characters, yet the test expects the output held to exactly
        // 1000.
        Assert.Equal(1000, result.Output.Length);
        Assert.Contains("[INF] hi world x", result.Output);
        // The job's store block ends up as a property of the result's global storage JSON.
        Assert.Contains("\"last\":\"hi world x", result.GlobalStorage.Value);
        var artifact = Assert.Single(result.Artifacts);
        Assert.Equal("report", artifact.Name);
        Assert.StartsWith("hi world x", artifact.Data);
    }

    [Fact]
    public async Task Execute_EnforcesTimeoutsCancelSlotsAndScriptType()
    {
        // The Timeout setting is in seconds, as the asserted message shows, and a single slot lets
        // only one task run at a time.
        var executor = Host(("Timeout", "1"), ("Agent:SlotsCount", "1")).GetRequiredService<ITaskExecutor>();
        var sw = Stopwatch.StartNew();

        var bySettings = await executor.Execute(TaskEvent(Jobs("sleep 20")));
        Assert.Equal(AgentTaskExecutingStatuses.Error, bySettings.Status);
        Assert.StartsWith("Agent task failed due to timeout of 1 seconds", bySettings.Message);
        // A timeout in the task's global storage replaces the one from the settings.
        var byStorage = await executor.Execute(TaskEvent(Jobs("sleep 20"), """{"timeout":2}"""));
        Assert.StartsWith("Agent task failed due to timeout of 2 seconds", byStorage.Message);

        var running = TaskEvent(Jobs("sleep 20"), """{"timeout":60}""");
        // Started without awaiting so it holds the only slot while the next call is refused with
        // SlotsOverflowException.
        var runningTask = executor.Execute(running);
        await Assert.ThrowsAsync<SlotsOverflowException>(() => executor.Execute(TaskEvent(Jobs("echo 1"))));
        executor.CancelTask(running.Id);
        Assert.Equal(AgentTaskExecutingStatuses.Error, (await runningTask).Status);
        // Each sleep asks for 20 seconds, so finishing under 19 shows that both timeouts and the
        // cancel cut their tasks short.
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(19), sw.Elapsed.ToString());

        var csharp = TaskEvent("x");
        csharp.TaskInfo.ScriptType = AgentTaskScriptTypes.Csharp;
        await Assert.ThrowsAsync<NotImplementedException>(() => executor.Execute(csharp));
        var twice = TaskEvent(Jobs("echo 1"));
        twice.TaskInfo.Variables = new[] { new AgentTaskVariable("v", "1"), new AgentTaskVariable("v", "2") };
        // Two variables with the same name make ExecuteContinuously throw ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => executor.ExecuteContinuously(twice));
        // Once the cancelled task has ended, its slot is free again for a new task.
        Assert.Equal(AgentTaskExecutingStatuses.Success, (await executor.Execute(TaskEvent(Jobs("echo 1")))).Status);
    }

    [Fact]
    public async Task TaskLogs_ReachLogBufferOnlyFromTasks()
    {
        var services = Host();
        // Logged outside any task, so it must not reach the log buffer.
        services.GetRequiredService<ILogger<AgentCommonTests>>().LogInformation("outside any task");
        var ev = TaskEvent(Jobs("echo inside; echo oops >&2"));

        var result = await services.GetRequiredService<ITaskExecutor>().Execute(ev);

        // Writing to stderr makes the task fail, and that line is logged with the Error type.
        Assert.Equal(AgentTaskExecutingStatuses.Error, result.Status);
        var log = Assert.Single(await services.GetRequiredService<ILogBuffer>().FetchLogs());
        Assert.Equal(ev.Id, log.TaskEventId);
        Assert.Contains(log.OutputLines, l => l.Value == "inside" && l.Type == AgentTaskExecutionLogLineTypes.Information);
        Assert.Contains(log.OutputLines, l => l.Value == "oops" && l.Type == AgentTaskExecutionLogLineTypes.Error);
        // FetchLogs takes the logs out, so a second call finds none.
        Assert.Empty(await services.GetRequiredService<ILogBuffer>().FetchLogs());
    }

    [Fact]
    public async Task WorkConfigs_LoadedAndStartedByFakeConnectionManager()
    {
        var configs = Directory.CreateDirectory(Path.Combine(_dir, "configs")).FullName;
        // Each config has an init step, then a step that writes a marker file, so a file on disk
        // shows that config ran.
        string Continuous(string file) => "continuous-jobs:\n  - name: c\n    init-step:\n      name: i\n      run: echo start\n" +
                                          $"    steps:\n      - name: w\n        run: echo done > {Path.Combine(_dir, file)}\n";
        File.WriteAllText(Path.Combine(configs, "a.yml"), Continuous("a-yml.txt"));
        // a.yml is back-dated an hour, and the test expects the script from a.yaml for the name a.
        // The .txt file is expected to be ignored.
        File.SetLastWriteTimeUtc(Path.Combine(configs, "a.yml"), DateTime.UtcNow.AddHours(-1));
        File.WriteAllText(Path.Combine(configs, "a.yaml"), Continuous("a-yaml.txt"));
        File.WriteAllText(Path.Combine(configs, "b.yml"), Continuous("b.txt"));
        File.WriteAllText(Path.Combine(configs, "c.txt"), Continuous("c.txt"));
        var services = Host();

        await ((ConnectionManagerRepository)services.GetRequiredService<IConnectionManagerRepository>()).Fake.Open();

        var local = services.GetRequiredService<IWorkConfigRepository>().GetLocal().ToList();
        Assert.Equal(new[] { "a", "b" }, local.Select(x => x.Name).Order());
        Assert.Contains("a-yaml.txt", local.Single(x => x.Name == "a").Script);
        // Waits for both markers from the started configs; the marker of the a.yml version must
        // never appear.
        await StandIn.Until(() => File.Exists(Path.Combine(_dir, "a-yaml.txt")) && File.Exists(Path.Combine(_dir, "b.txt")), 30);
        Assert.False(File.Exists(Path.Combine(_dir, "a-yml.txt")));
    }

    [Fact]
    public void ConnectionManagerRepository_ChoosesByVersion()
    {
        var repository = Host().GetRequiredService<IConnectionManagerRepository>();

        Assert.IsType<ConnectionManagerV1_0>(repository.Get(new Version(1, 0, 0)));
        Assert.IsType<ConnectionManagerV1_1>(repository.Get(new Version(1, 1, 0)));
        // Version 1.0.3 is expected to go to the 1.1 manager, while 1.0.0 alone maps to 1.0.
        // Versions below 1.0 or from 2.0 up throw SchedulerException.
        Assert.IsType<ConnectionManagerV1_1>(repository.Get(new Version(1, 0, 3)));
        Assert.Throws<SchedulerException>(() => repository.Get(new Version(0, 9)));
        Assert.Throws<SchedulerException>(() => repository.Get(new Version(2, 0)));
    }

    [Fact]
    public async Task Metrics_CountReceivedProcessedFailed()
    {
        var services = Host();
        var executor = services.GetRequiredService<ITaskExecutor>();
        await executor.Execute(TaskEvent(Jobs("echo ok")));
        await executor.Execute(TaskEvent(Jobs("echo ok")));
        await executor.Execute(TaskEvent(Jobs("echo bad >&2")));

        // Counter names carry extra text after a "|", so only the part before it is used as the
        // key.
        var counters = services.GetRequiredService<IMetricsRoot>().Snapshot.Get().Contexts.SelectMany(c => c.Counters)
            .ToDictionary(c => c.Name.Split("|")[0], c => c.Value.Count);
        Assert.Equal(3, counters["Tasks Received"]);
        // Two tasks succeeded and one failed through stderr, and all three were received.
        Assert.Equal(2, counters["Tasks Processed"]);
        Assert.Equal(1, counters["Tasks Failed"]);
    }

    [Fact]
    public async Task Program_ExitsWithErrorWhenItCannotStart()
    {
        var (code, output) = await RunAgent("");
        Assert.Equal(AppConstants.ExitCodes.GENERAL_ERROR, code);
        Assert.Contains("The URI is empty", output);

        // Binding to port 0 takes a free port, and stopping the listener leaves nothing answering
        // there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        (code, output) = await RunAgent($"http://127.0.0.1:{port}/");
        Assert.Equal(AppConstants.ExitCodes.GENERAL_ERROR, code);
        // The agent's error names the scheduler's version route at that port.
        Assert.Contains($"127.0.0.1:{port}/api/pl/scheduler/version", output);
    }

    /// <summary>
    /// Starts the agent program with the given BaseUri and collects its output lines. The token
    /// cancels the wait after 60 seconds, which fails the test.
    /// </summary>
    private async Task<(int, string)> RunAgent(string baseUri)
    {
        var output = new ConcurrentQueue<string>();
        using var process = StandIn.Program(_dir,
            $"BaseUri = {baseUri}\nApiKey = key\n[Buffer]\nBufferPath = {Path.Combine(_dir, "buffer")}\n", output);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(cts.Token);
        process.WaitForExit();
        return (process.ExitCode, string.Join("\n", output));
    }

    [Fact]
    public void PublicHelpers()
    {
        var result = new AgentTaskResult { Message = new string('m', 2500), Output = "short" };
        // Compress works in place, cutting a 2500-character Message to 1000 and leaving the short
        // Output as it is.
        Assert.Same(result, result.Compress());
        Assert.Equal(1000, result.Message!.Length);
        Assert.Equal("short", result.Output);

        Assert.Equal("DBG", AgentTaskExecutionLogLineTypes.Debug.Convert());
        Assert.Equal("FTL", AgentTaskExecutionLogLineTypes.Fatal.Convert());
        // A value outside the enum falls back to INF.
        Assert.Equal("INF", ((AgentTaskExecutionLogLineTypes)99).Convert());

        var fallback = TimeSpan.FromSeconds(7);
        Assert.Equal(fallback, ((CommonTaskConfiguration?)null).GetTaskTimeout(fallback));
        // A null configuration or a negative timeout falls back to the given value; otherwise the
        // timeout is taken in seconds.
        Assert.Equal(fallback, new CommonTaskConfiguration { Timeout = -1 }.GetTaskTimeout(fallback));
        Assert.Equal(TimeSpan.FromSeconds(45), new CommonTaskConfiguration { Timeout = 45 }.GetTaskTimeout(fallback));

        Assert.Equal(5, AsyncHelper.RunSync(async () => { await Task.Yield(); return 5; }));
        // The exception from the delegate is expected as its own type, not wrapped.
        Assert.Throws<InvalidOperationException>(() => AsyncHelper.RunSync(() => throw new InvalidOperationException()));

        var writable = Path.Combine(_dir, "new", "dir");
        // The missing directories are expected to be created, with no file left behind; a path
        // under a file gives false.
        Assert.True(FileSystemAccessHelper.CheckIfDirectoryWritable(writable));
        Assert.Empty(Directory.GetFiles(writable));
        File.WriteAllText(Path.Combine(_dir, "file"), "");
        Assert.False(FileSystemAccessHelper.CheckIfDirectoryWritable(Path.Combine(_dir, "file", "dir")));

        TimeSpan Interval(int influx, int http) => new MetricsReporterOptions(new MetricsConfigurationOptions
        {
            ReportingInfluxDb = new MetricsReportingInfluxDbOptions { FlushInterval = TimeSpan.FromSeconds(influx) },
            ReportingOverHttp = new MetricsReportingHttpOptions { FlushInterval = TimeSpan.FromSeconds(http) }
        }).FlushInterval;
        // The shorter nonzero interval of the two reporters is taken, zero counts as unset, and
        // with both zero the library default applies.
        Assert.Equal(TimeSpan.FromSeconds(5), Interval(10, 5));
        Assert.Equal(TimeSpan.FromSeconds(10), Interval(10, 0));
        Assert.Equal(TimeSpan.FromSeconds(3), Interval(0, 3));
        Assert.Equal(AppMetricsConstants.Reporting.DefaultFlushInterval, Interval(0, 0));
    }
}
