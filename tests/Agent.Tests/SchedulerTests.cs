/*
 * Integration tests for a scheduler and agents connecting to it, checking results, logs, stream
 * data and process exit codes. SchedulerTests share one ConnectedStandIn through IClassFixture, so
 * tests that use s reuse a single scheduler and a single already-connected agent. Tests that need
 * their own agent list, API version or buffer folder start a fresh StandIn with await using
 * instead. Work is sent through TaskDispatcher, or directly over the SignalR hub, and every
 * outcome is awaited by polling SchedulerState with Until.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Agent.Common.Buffering;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Types;
using Ixtalor.Plugins.Abstractions.Models;
using Ixtalor.Plugins.Abstractions.Services;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Scheduler;
using Xunit;
using static Agent.Tests.StandIn;

namespace Agent.Tests;

/// <summary>The stand-in with one connected agent (API 1.1, plug-in autoload on, no plug-ins yet).</summary>
public class ConnectedStandIn : StandIn
{
    public override async Task InitializeAsync()
    {
        // The base app has to be running first, because Agent reads BaseUri from App.
        await base.InitializeAsync();
        await Agent("Plugins:Autoload", "true").StartAsync();
        // Setup finishes only after the agent has registered, so no test in the class races its
        // connection.
        await Until(() => State.Agents.FirstOrDefault());
    }
}

public class SchedulerTests(ConnectedStandIn s) : IClassFixture<ConnectedStandIn>
{
    private const AgentTaskExecutingStatuses Success = AgentTaskExecutingStatuses.Success;
    private const AgentTaskExecutingStatuses Error = AgentTaskExecutingStatuses.Error;

    [Fact]
    public async Task ProgramRegistersAndStartsTheReturnedWorkConfigs()
    {
        // A separate scheduler is used so the Single assertions below see only this program's
        // agent.
        await using var t = await Start();
        var marker = t.WorkConfig();
        // Copies the sample echo plug-in into the agent's plug-in folder so it is reported as
        // installed; the test expects it to show up as "Echo".
        var echo = Directory.CreateDirectory(Path.Combine(t.Sub("plugins"), "echo")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(Plugins, "echo")))
            File.Copy(file, Path.Combine(echo, Path.GetFileName(file)));
        // Labels:0 is the indexed configuration key for the first element of Labels.
        var ini = t.Ini(Key, "Description=desc\nSlotsCount=3\nLabels:0=l1\n");
        using var program = Program(t.Sub("run"), ini, new ConcurrentQueue<string>());
        try
        {
            var info = await Until(() => t.State.Agents.FirstOrDefault());
            Assert.Equal(("agent", "desc", 3, Key), (info.Name, info.Description, info.SlotsCount, info.Key));
            Assert.Equal(OperatingSystem.IsWindows() ? OperationSystemType.Windows : OperationSystemType.Linux,
                info.OperationSystemType);
            Assert.Equal(["l1"], info.Labels);
            // The registration carries the exact INI text the program was started with.
            Assert.Equal(("ixtalor-agent.conf", ini), (info.ConnectConfig.Name, info.ConnectConfig.Content));
            Assert.Equal("wc", Assert.Single(info.WorkConfigs).Name);
            Assert.Equal("Echo", Assert.Single(info.Plugins).Name);
            await Until(() => File.Exists(marker));
        }
        finally
        {
            // Kills the whole process tree even when an assertion has failed, so the dotnet
            // process does not outlive the test.
            program.Kill(true);
        }
    }

    [Fact]
    public async Task DispatchedTaskBringsBackItsResult()
    {
        // The agent resolves who from the variables and team from the parameters, both under vars,
        // which gives "hi world blue"; the stored last adds storage.last to make "hi world blue
        // before". outputs sits at step indent (8 spaces), while store and artifacts sit at job
        // indent (4 spaces).
        var ok = await s.Run(Script("run: echo hi ${{ vars.who }} ${{ vars.team }}",
            "        outputs:\n          said: ${{ _outputs.shell }}\n    store:\n      last: ${{ outputs.said }} ${{ storage.last }}\n" +
            "    artifacts:\n      - name: r\n        data: ${{ outputs.said }}\n"),
            """{"who":"world"}""", """{"team":"blue"}""", """{"last":"before"}""");
        Assert.Equal(Success, ok.Status);
        Assert.Contains("hi world blue", ok.Output);
        Assert.Contains("\"last\":\"hi world blue before", ok.GlobalStorage.Value);
        Assert.Equal(("r", "hi world blue"), (Assert.Single(ok.Artifacts).Name, ok.Artifacts.Single().Data?.Trim()));

        // A step that writes to stderr and exits with code 3 should come back as an Error whose
        // message includes the stderr text.
        var failed = await s.Run(Script("run: echo boom >&2; exit 3"));
        Assert.Equal(Error, failed.Status);
        Assert.Contains("boom", failed.Message);
    }

    [Fact]
    public async Task CancelledTaskBringsBackItsErrorResult()
    {
        var marker = Path.Combine(s.Dir, "running");
        // Each touch marks that a task is actually running on the agent before the next one is
        // sent.
        var id = await s.Dispatcher.DoTask(Script($"run: touch '{marker}'; sleep 60"));
        await Until(() => File.Exists(marker));
        var second = await s.Dispatcher.DoTask(Script($"run: touch '{marker}2'; sleep 60"));
        await Until(() => File.Exists(marker + "2"));
        var over = await s.Dispatcher.DoTask(Script("run: echo over"));
        // With two sleeping tasks already running, the test expects the third to be refused with
        // this message.
        Assert.Equal("Slots overflowed.", (await Until(() => s.State.Results.FirstOrDefault(x => x.Id == over))).Message);
        // Both tasks are cancelled, so the shared fixture agent has free slots for the tests that
        // follow; only the first one's result is checked.
        await s.Dispatcher.CancelTask(second);
        await s.Dispatcher.CancelTask(id);
        var result = await Until(() => s.State.Results.FirstOrDefault(x => x.Id == id), 30);
        Assert.Equal(Error, result.Status);
        Assert.NotEmpty(result.Message!);
    }

    [Fact]
    public async Task TaskLogLinesArrive()
    {
        var id = await s.Dispatcher.DoTask(Script("run: echo log-line-4"));
        // Log lines are matched to the task through TaskEventId.
        await Until(() => s.State.Logs.Any(x => x.TaskEventId == id && x.OutputLines.Any(l => l.Value.Contains("log-line-4"))));
    }

    [Fact]
    public async Task Api10RegistersStartsLocalWorkConfigsAndMapsLegacyTasks()
    {
        await using var t = await Start("1.0.0");
        var marker = t.WorkConfig();
        // The agent uses the default settings, and under API 1.0 the test expects it to start the
        // work config found in its local folder.
        await t.Agent().StartAsync();
        await Until(() => File.Exists(marker));
        Assert.Single(t.State.Agents);

        // The legacy event is sent straight over the hub, without going through TaskDispatcher,
        // and its owner parameters should surface as vars.who.
        var legacy = new AgentTaskEvent();
        legacy.TaskInfo.Script = Script("run: echo ${{ vars.who }}");
        legacy.TaskInfo.ScriptType = AgentTaskScriptTypes.Csharp;
        legacy.TaskInfo.Type = AgentTaskTypes.AlwaysRun;
        legacy.TaskInfo.OwnerInfo = new() { Type = AgentTaskOwnerTypes.User, Parameters = new JObject { ["who"] = "legacy-owner" } };
        await t.App.Services.GetRequiredService<IHubContext<SchedulerHub>>().Clients.All.SendAsync("DoTask", legacy);
        var result = await Until(() => t.State.Results.FirstOrDefault(x => x.Id == legacy.Id));
        Assert.Equal(Success, result.Status);
        Assert.Contains("legacy-owner", result.Output);

        // A new id keeps the second result apart from the first; as OneTime, the test expects it
        // to fail.
        legacy.Id = Guid.NewGuid();
        legacy.TaskInfo.Type = AgentTaskTypes.OneTime;
        await t.App.Services.GetRequiredService<IHubContext<SchedulerHub>>().Clients.All.SendAsync("DoTask", legacy);
        Assert.Equal(Error, (await Until(() => t.State.Results.FirstOrDefault(x => x.Id == legacy.Id))).Status);
    }

    [Fact]
    public async Task MissingPluginIsDownloadedLoadedAndRun()
    {
        // The fixture agent starts with no plug-ins and with autoload on, so running this step
        // makes it fetch echo into its plug-in folder.
        var result = await s.Run(Script("plugin: echo\n        with:\n          text: hi6"));
        Assert.Equal(Success, result.Status);
        Assert.True(File.Exists(Path.Combine(s.Dir, "plugins/echo/SamplePlugin.dll")));
    }

    [Fact]
    public async Task StreamDataIsFlushedRefusedChunksKeptBacklogSentAfterRestart()
    {
        var result = await s.Run(Script("plugin: echo\n        with:\n          text: rec7\n          stream-key: s7"));
        Assert.Equal(Success, result.Status);
        await Until(() => s.State.StreamData.FirstOrDefault(x => x.StreamKey == "s7" && x.Data.Contains("rec7")));

        await using var t = await Start();
        var path = t.Sub("buffer7");
        // The buffer folder name is built from the plug-in, the stream key and the buffer type.
        var files = Path.Combine(path, "echo-s7fs-filesystem");
        var fs = Script("plugin: echo\n        with:\n          text: TEXT\n          stream-key: s7fs\n          buffer-type: filesystem");
        // A one-hour flush time keeps n7 on disk, so it is still there when this agent stops.
        var first = t.Agent("Buffer:BufferPath", path, "Buffer:FlushTime", "01:00:00", "Plugins:Autoload", "true");
        await first.StartAsync();
        await Until(() => t.State.Agents.FirstOrDefault());
        Assert.Equal(Success, (await t.Run(fs.Replace("TEXT", "n7"))).Status);
        Assert.NotEmpty(Directory.GetFiles(files));
        await first.StopAsync();

        var second = t.Agent("Buffer:BufferPath", path, "Plugins:Autoload", "true");
        await second.StartAsync();
        // The stopped first agent is still listed, so registering the second one brings the count
        // to two.
        await Until(() => t.State.Agents.Count == 2);
        Assert.Equal(Success, (await t.Run(fs.Replace("TEXT", "n8"))).Status);
        // Writes a chunk to an in-memory input that has no stream key; the assertions below expect
        // it to be refused, logged and kept in the memory buffer.
        await second.Services.GetRequiredService<DataBuffer>()
            .GetInput(new BufferInputSettings { Name = "bad", BufferType = "memory", Format = "json" }).Write("{\"b\":1}"u8.ToArray());
        await Until(() => t.State.StreamData.FirstOrDefault(x => x.StreamKey == "s7fs" && x.Data.Contains("n7")));
        await Until(() => t.State.StreamData.FirstOrDefault(x => x.StreamKey == "s7fs" && x.Data.Contains("n8")));
        // Waits until the backlog left by the first agent and the new n8 have arrived and the
        // buffer folder has drained.
        await Until(() => Directory.GetFiles(files).Length == 0);
        // The test waits until the refusal has been logged at least twice.
        await Until(() => t.Log.Count(x => x.Contains("Stream key is not provided.")) >= 2);
        Assert.Contains(second.Services.GetRequiredService<MemoryBuffer>().GetChunks(), x => x.BufferInputName == "bad");
        Assert.DoesNotContain(t.State.StreamData, x => x.Data.Contains("\"b\":1"));
    }

    [Fact]
    public async Task RefusedProgramExitsWithCode1()
    {
        // One case with an unknown key and one with an empty key, each paired with the text the
        // program is expected to print.
        foreach (var (key, expected) in new[] { ("wrong", "token wrong is not found"), ("", "Authorization key is not provided.") })
        {
            var output = new ConcurrentQueue<string>();
            using var program = Program(s.Sub("run" + key), s.Ini(key) + "[Connection]\nRetryCount=1\n", output);
            // The token fails the wait after two minutes. The parameterless WaitForExit that
            // follows also waits for the redirected output to be fully read before text is built.
            await program.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);
            program.WaitForExit();
            var text = string.Join("\n", output);
            Assert.True(program.ExitCode == 1, text);
            Assert.Contains(expected, text);
            // A wrong key is expected to show two connection attempts with RetryCount=1, while an
            // empty key is expected to show none.
            Assert.Equal(key == "" ? 0 : 2, Regex.Count(text, "Establishing connection"));
        }
    }
}
