/*
 * Exercises the YAML engine directly, with no scheduler or agent in between. xUnit builds a new
 * instance for each test, so each test gets its own temp folder and service provider, both
 * released in Dispose. Run drives one-shot scripts through Process and returns a YamlResult.
 * Continuously drives ProcessContinuously, and Lines polls the files that shell steps write in
 * order to observe continuous jobs that would otherwise give nothing back. File storage points at
 * the temp folder, and plug-ins come from the sample plug-in output.
 */
using System.IO.Compression;
using Ixtalor.Plugins.Configuration;
using Ixtalor.YamlEngine;
using Ixtalor.YamlEngine.Exceptions;
using Ixtalor.YamlEngine.Models;
using Ixtalor.YamlEngine.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Xunit;

namespace Agent.Tests;

public sealed class YamlEngineTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("yaml").FullName;
    private readonly ServiceProvider _provider;

    public YamlEngineTests()
    {
        var services = new ServiceCollection().AddLogging();
        // The configuration is empty; every option the engine needs is set in the delegate.
        services.AddYamlEngine(new ConfigurationBuilder().Build(), o =>
        {
            o.FileStorage = _dir;
            o.Plugins = new PluginOptions { Path = StandIn.Plugins };
        });
        _provider = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        _provider.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Returns a fresh context on each call, so a test that registers a hook must build the context
    /// itself and pass it to Run.
    /// </summary>
    private IYamlEngineContext Engine() => _provider.GetRequiredService<YamlEngineContextFactory>().CreateContext();

    /// <summary>
    /// DIR in the variable JSON is replaced with the temp folder before parsing, so scripts write
    /// only inside it. Newtonsoft turns JSON integers into long, which is why count is compared
    /// with 3L.
    /// </summary>
    private Dictionary<string, object> Vars(string vars = "{}", string storage = "{}") => new()
    {
        ["vars"] = JsonConvert.DeserializeObject<Dictionary<string, object>>(vars.Replace("DIR", _dir))!,
        ["storage"] = JsonConvert.DeserializeObject<Dictionary<string, object>>(storage)!
    };

    /// <summary>
    /// Fixed system values handed to every run.
    /// </summary>
    private static readonly Dictionary<string, object> _system = new() { ["taskId"] = 7 };

    private Task<YamlResult> Run(string script, string vars = "{}", string storage = "{}", IYamlEngineContext? engine = null) =>
        (engine ?? Engine()).Process(script, Vars(vars, storage), _system);

    /// <summary>
    /// Every continuous run gets vars.dir, which the step template writes into.
    /// </summary>
    private Task Continuously(string script, CancellationToken ct = default) =>
        Engine().ProcessContinuously(script, Vars("""{"dir":"DIR"}"""), _system, ct);

    private async Task<string[]> Lines(string name, int count)
    {
        var file = Path.Combine(_dir, name);
        // Up to 300 polls, 100 ms apart, which is about 30 seconds; it returns as soon as the file
        // has at least count lines.
        for (var i = 0; i < 300; i++, await Task.Delay(100))
            if (File.Exists(file) && File.ReadAllLines(file) is { } lines && lines.Length >= count)
                return lines;
        throw new TimeoutException(name);
    }

    [Fact]
    public async Task ShellJobs_FeedOutputsEnvVarsAndStorage_IntoStoredValues()
    {
        // Traced: GREETING=hello, so say prints "hello world"; again prints "hello world/3" and
        // stores it as step; count stays the long 3. In the second job, outputs.missing has no
        // value and is left as literal text, and k ends as "last", the second job's value.
        var result = await Run("""
            settings:
              shell: bash
            env:
              GREETING: ${{ vars.greeting }}
            jobs:
              - name: first
                steps:
                  - name: say
                    run: echo "$GREETING ${{ vars.who.name }}"
                    outputs:
                      said: ${{ _outputs.shell }}
                      nested:
                        deep: ${{ vars.who.name }}
                  - name: again
                    env:
                      SAID: ${{ outputs.said }}
                    run: echo "$SAID/${{ storage.count }}"
                    store:
                      step: ${{ _outputs.shell }}
                store:
                  said: ${{ outputs.said }}
                  deep: ${{ outputs.nested.deep }}
                  count: ${{ storage.count }}
                  k: first
              - name: second
                steps:
                  - name: one
                    run: sleep 1; echo two
                    outputs:
                      o: ${{ _outputs.shell }}
                store:
                  second: x-${{ outputs.o }}-${{ outputs.missing }}
                  k: last
            """, """{"greeting":"hello","who":{"name":"world"}}""", """{"count":3}""");

        Assert.Equal("hello world", result.StoredValues["said"]);
        Assert.Equal("hello world/3", result.StoredValues["step"]);
        Assert.Equal(("world", 3L), (result.StoredValues["deep"], result.StoredValues["count"]));
        Assert.Equal("x-two-${{ outputs.missing }}", result.StoredValues["second"]);
        Assert.Equal("last", result.StoredValues["k"]);
    }

    [Fact]
    public async Task PluginStep_GetsWith_FeedsNextStep_AfterHook()
    {
        var engine = Engine();
        var hooked = new List<string>();
        // The hook records each plug-in command; the test expects exactly one call, for echo.
        engine.OnBeforePluginRun(a =>
        {
            hooked.Add(a.PluginCommand);
            return Task.CompletedTask;
        });

        var result = await Run("""
            jobs:
              - name: plug
                steps:
                  - name: p
                    plugin: echo
                    with:
                      text: ${{ vars.who }}
                    with-secured:
                      token: ${{ vars.token }}
                    outputs:
                      got: ${{ _outputs.echo }}
                  - name: s
                    run: echo "got ${{ outputs.got }}"
                    outputs:
                      said: ${{ _outputs.shell }}
                store:
                  said: ${{ outputs.said }}
            """, """{"who":"world","token":"secret"}""", engine: engine);

        Assert.Equal(["echo"], hooked);
        Assert.Equal("got world", result.StoredValues["said"]);
    }

    [Fact]
    public async Task Artifacts_ZipPaths_AndRenderDataAndSendTo()
    {
        // The artifact's paths entry points at this folder, and the zip is expected to hold its
        // contents, f.txt, rather than the folder itself.
        Directory.CreateDirectory(Path.Combine(_dir, "out"));
        File.WriteAllText(Path.Combine(_dir, "out", "f.txt"), "data");

        var result = await Run("""
            jobs:
              - name: a
                steps:
                  - name: s
                    run: echo made
                    outputs:
                      said: ${{ _outputs.shell }}
                artifacts:
                  - name: report
                    data: ${{ outputs.said }}
                    paths:
                      - ${{ vars.dir }}/out
                    send-to:
                      system:
                        keys:
                          - ${{ vars.key }}
                      api:
                        uri: http://127.0.0.1/${{ vars.key }}
            """, """{"dir":"DIR","key":"reports"}""");

        var artifact = Assert.Single(result.Artifacts);
        Assert.Equal(("report", "made"), (artifact.Name, artifact.Data));
        var zip = Assert.Single(artifact.Files);
        // The zip is written into file storage, which here is the temp folder.
        Assert.Equal(_dir, Path.GetDirectoryName(zip));
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal("f.txt", Assert.Single(archive.Entries).FullName);
        // system keys become RabbitMq routing keys, and api becomes an API request, with
        // expressions rendered in both.
        Assert.Equal(["reports"], artifact.SendTo.RabbitMq!.RoutingKeys);
        Assert.Equal("http://127.0.0.1/reports", artifact.SendTo.ApiRequest!.Uri);
    }

    [Fact]
    public async Task InvalidScripts_AndStandardError_Throw()
    {
        const string step = "\n      - name: s\n        run: echo\n";
        // Rejected before anything runs: a job with no steps; a step with neither run nor plugin;
        // and jobs mixed with a continuous job whose init-step has no name.
        await Assert.ThrowsAsync<YamlValidationException>(() => Run("jobs:\n  - name: j\n    steps:\n"));
        await Assert.ThrowsAsync<YamlValidationException>(() => Run("jobs:\n  - name: j\n    steps:\n      - name: s\n"));
        await Assert.ThrowsAsync<YamlValidationException>(() =>
            Run("jobs:\n  - name: j\n    steps:" + step + "continuous-jobs:\n  - name: c\n    init-step:\n      run: echo\n    steps:" + step));

        // Output on stderr fails the step even though the exit code is 0, and that output becomes
        // the exception message.
        var error = await Assert.ThrowsAsync<ShellException>(() => Run("jobs:\n  - name: j\n    steps:\n      - name: s\n        run: echo oops >&2\n"));
        Assert.Equal("oops", error.Message);

        // A non-zero exit throws, and the step after it never runs, so the never file must not
        // exist.
        var exit = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(
            "jobs:\n  - name: j\n    steps:\n      - name: s\n        run: exit 3\n      - name: never\n        run: touch \"${{ vars.dir }}/never\"\n",
            """{"dir":"DIR"}"""));
        Assert.Equal("Command exited with code 3.", exit.Message);
        Assert.False(File.Exists(Path.Combine(_dir, "never")));
    }

    [Fact]
    public async Task ContinuousJobs_RunStepsPerLineAndPerCallback_RetryAndCancel()
    {
        // A template step that appends outputs.OUT to FILE; each case below swaps in its own
        // output name and file name.
        const string steps = """
                steps:
                  - name: s
                    run: echo "${{ outputs.OUT }}" >> "${{ vars.dir }}/FILE"
            """;

        // Each line printed by the init step triggers the steps once with that line as the shell
        // output. The order is not asserted, so only the set of lines is compared.
        await Continuously("""
            continuous-jobs:
              - name: lines
                init-step:
                  run: printf 'a\nb\nc\n'

            """ + steps.Replace("OUT", "shell").Replace("FILE", "lines"));
        Assert.Equal(["a", "b", "c"], (await Lines("lines", 3)).Order());
        // A continuous job without an init step is expected to finish; WaitAsync throws
        // TimeoutException after 30 seconds if it does not.
        await Continuously("continuous-jobs:\n  - name: no-init\n" + steps).WaitAsync(TimeSpan.FromSeconds(30));

        // The echo plug-in as an init step triggers the steps once per item, and the order is
        // asserted.
        await Continuously("""
            continuous-jobs:
              - name: plugin
                init-step:
                  plugin: echo
                  with:
                    items: x,y

            """ + steps.Replace("OUT", "echo").Replace("FILE", "items"));
        Assert.Equal(["x", "y"], await Lines("items", 2));

        // The first attempt leaves one line in tries and exits with 1; the retry sees two lines
        // and prints "done", so the steps run once.
        await Continuously("""
            continuous-jobs:
              - name: retry
                init-step:
                  run: |
                    echo try >> "${{ vars.dir }}/tries"
                    [ "$(wc -l < "${{ vars.dir }}/tries")" -ge 2 ] || exit 1
                    echo done

            """ + steps.Replace("OUT", "shell").Replace("FILE", "retried"));
        Assert.Equal(["done"], await Lines("retried", 1));
        Assert.Equal(2, (await Lines("tries", 2)).Length);

        using var cts = new CancellationTokenSource();
        // Every step fails because of the stderr output. The test expects "line" to be written
        // twice and the task to keep running, so a failing step does not end the job.
        var failing = Continuously("""
            continuous-jobs:
              - name: failing
                init-step:
                  run: echo line

            """ + steps.Replace("OUT", "shell").Replace("FILE", "failed") + "; echo bad >&2", cts.Token);
        Assert.Equal(["line", "line"], await Lines("failed", 2));
        Assert.False(failing.IsCompleted);

        // The init step signals through the started file and then sleeps. Cancelling the shared
        // token must end both this run and the failing one with a cancellation exception within 30
        // seconds.
        var running = Continuously("""
            continuous-jobs:
              - name: endless
                init-step:
                  run: echo started > "${{ vars.dir }}/started"; sleep 60

            """ + steps.Replace("OUT", "shell").Replace("FILE", "never"), cts.Token);
        await Lines("started", 1);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running.WaitAsync(TimeSpan.FromSeconds(30)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => failing.WaitAsync(TimeSpan.FromSeconds(30)));
    }
}
