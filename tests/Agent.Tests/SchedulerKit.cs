/*
 * Runs the scheduler web app in-process and builds agents that connect to it, either as in-process
 * hosts or as a separate dotnet process running the built agent program. Start, or xUnit calling
 * InitializeAsync, must finish before BaseUri, State or Dispatcher are read, because each of them
 * goes through App. Hosts made by Agent are kept in _hosts, and DisposeAsync stops them before it
 * disposes the app and deletes the temp folder. The class is also the logger provider for those
 * hosts, so every formatted message they log ends up in Log for tests to search.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Agent.Common.Configuration;
using Agent.Common.DependencyInjection;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Scheduler;
using Xunit;

namespace Agent.Tests;

/// <summary>The stand-in scheduler on a free loopback port, a temp folder, and agents built against it.</summary>
public class StandIn : IAsyncLifetime, IAsyncDisposable, ILoggerProvider, ILogger
{
    public const string Key = "test-key";
    /// <summary>
    /// The trailing separator is trimmed so that GetDirectoryName in Program returns the
    /// configuration folder: for …/bin/Debug/net10.0 it gives …/bin/Debug, not …/net10.0 itself.
    /// </summary>
    public static readonly string Bin = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
    /// <summary>
    /// Five levels up from the output folder, for example tests/Agent.Tests/bin/Debug/net10.0
    /// resolves to the repository root.
    /// </summary>
    public static readonly string Repo = Path.GetFullPath(Path.Combine(Bin, "../../../../.."));
    public static readonly string Plugins = Path.Combine(Repo, "stubs/SamplePlugin/bin/plugins");
    /// <summary>
    /// Created when the instance is constructed and deleted recursively in DisposeAsync, so each
    /// instance has its own folder.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("sched").FullName;
    /// <summary>
    /// Agent hosts enqueue to this from their own threads while tests read it, so it must be a
    /// concurrent queue.
    /// </summary>
    public readonly ConcurrentQueue<string> Log = new();
    private readonly List<IHost> _hosts = new();
    private readonly string _version;
    /// <summary>
    /// Set only in InitializeAsync; any member that reads App before then throws.
    /// </summary>
    public WebApplication App = null!;

    public StandIn() : this("1.1.0") { }

    public StandIn(string version) => _version = version;

    /// <summary>
    /// The first URL the app bound to, with a slash appended; the real port is only known here
    /// after StartAsync.
    /// </summary>
    public string BaseUri => App.Urls.First() + "/";
    public SchedulerState State => App.Services.GetRequiredService<SchedulerState>();
    public TaskDispatcher Dispatcher => App.Services.GetRequiredService<TaskDispatcher>();

    public static async Task<StandIn> Start(string version = "1.1.0")
    {
        var standIn = new StandIn(version);
        await standIn.InitializeAsync();
        return standIn;
    }

    public virtual async Task InitializeAsync()
    {
        // Port 0 lets the listener take whatever port it is given, and the Error log level keeps
        // the scheduler's own output quiet.
        App = SchedulerApp.Build(["--Port", "0", "--ApiVersion", _version, "--ApiKey", Key, "--PluginsPath", Plugins,
            "--Logging:LogLevel:Default", "Error"]);
        await App.StartAsync();
    }

    public async Task DisposeAsync()
    {
        foreach (var host in _hosts)
        {
            // The using statement disposes the host even if StopAsync throws.
            using (host) await host.StopAsync();
        }

        await App.DisposeAsync();
        Directory.Delete(Dir, true);
    }

    /// <summary>
    /// Lets await using share the same teardown that xUnit calls through IAsyncLifetime.
    /// </summary>
    ValueTask IAsyncDisposable.DisposeAsync() => new(DisposeAsync());

    /// <summary>The agent as the program builds it, settings under <see cref="Dir"/>, overridden by pairs.</summary>
    public IHost Agent(params string[] pairs)
    {
        // This is a static setting, so it applies to every agent built in the test process, not
        // just this one.
        AppOptions.IsInsecure = true;
        var settings = Settings().ToDictionary(x => x.Key, x => (string?)x.Value);
        // The pairs alternate key and value, and they override the defaults. ("Plugins:Autoload",
        // "true") sets one key; an odd count throws when pairs[i + 1] is read.
        for (var i = 0; i < pairs.Length; i += 2) settings[pairs[i]] = pairs[i + 1];
        var host = new HostBuilder().ConfigureAppConfiguration(c => c.AddInMemoryCollection(settings))
            .ConfigureLogging(l => l.AddProvider(this)).ConfigureServices().Build();
        // The host is built but not started; the caller starts it, and DisposeAsync stops it.
        _hosts.Add(host);
        return host;
    }

    /// <summary>
    /// Each call creates the listed folders through Sub, so an agent always finds them in place.
    /// </summary>
    public Dictionary<string, string> Settings() => new()
    {
        ["BaseUri"] = BaseUri, ["ApiKey"] = Key, ["FileStorage"] = Sub("storage"), ["WorkConfigs:Path"] = Sub("work"),
        ["Plugins:CSharpPath"] = Sub("plugins"), ["Buffer:BufferPath"] = Sub("buffer"), ["Agent:Name"] = "agent",
    };

    /// <summary>
    /// CreateDirectory does nothing if the folder already exists, so repeated calls return the same
    /// absolute path.
    /// </summary>
    public string Sub(string name) => Directory.CreateDirectory(Path.Combine(Dir, name)).FullName;

    /// <summary>Writes a work config whose continuous job touches the returned file.</summary>
    public string WorkConfig()
    {
        var marker = Path.Combine(Dir, "marker");
        // The init step prints one line, "go", and the step touches the marker; the marker file
        // appearing shows the agent started the work config.
        File.WriteAllText(Path.Combine(Sub("work"), "wc.yaml"), "continuous-jobs:\n  - name: c\n    init-step:\n" +
            $"      name: i\n      run: echo go\n    steps:\n      - name: t\n        run: touch '{marker}'\n");
        return marker;
    }

    /// <summary>
    /// The run text goes in verbatim at the step-key indent, so it can be "run: …" or "plugin: …"
    /// followed by its own indented lines; more is appended after it, and callers indent it
    /// themselves.
    /// </summary>
    public static string Script(string run, string more = "") =>
        $"jobs:\n  - name: j\n    steps:\n      - name: s\n        {run}\n{more}";

    public async Task<AgentTaskResultEvent> Run(string script, string? variables = null, string? parameters = null,
        string? storage = null)
    {
        var id = await Dispatcher.DoTask(script, null, variables, parameters, storage);
        // Polls the scheduler's results until one carries the id returned by DoTask.
        return await Until(() => State.Results.FirstOrDefault(x => x.Id == id));
    }

    /// <summary>
    /// Returns the first probe value that is neither null nor boolean false, so one helper covers
    /// lookups (wait for non-null) and conditions (wait for true). An int such as 0 returns at
    /// once. The probe runs again after the deadline check fails, every 100 ms, and
    /// TimeoutException is thrown only once the probe has run past the deadline.
    /// </summary>
    public static async Task<T> Until<T>(Func<T?> probe, int seconds = 90)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = probe();
            if (value is not null && !Equals(value, false)) return value;
            if (DateTime.UtcNow > end) throw new TimeoutException();
            await Task.Delay(100);
        }
    }

    /// <summary>Starts the built agent program in <paramref name="dir"/> with an INI config; output goes to <paramref name="output"/>.</summary>
    public static Process Program(string dir, string ini, ConcurrentQueue<string> output)
    {
        // The INI file is written into the working directory the process is started in.
        File.WriteAllText(Path.Combine(dir, "ixtalor-agent.conf"), ini);
        // Uses the same configuration folder name as the test build, for example Debug gives
        // Agent/bin/Debug/net10.0/Agent.dll.
        var dll = Path.Combine(Repo, "Agent/bin", Path.GetFileName(Path.GetDirectoryName(Bin)!), "net10.0/Agent.dll");
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(dll);
        info.ArgumentList.Add("--insecure");
        var process = new Process { StartInfo = info };
        // The end-of-stream callback carries null Data, which is queued as an empty line.
        process.OutputDataReceived += (_, e) => output.Enqueue(e.Data ?? "");
        process.ErrorDataReceived += (_, e) => output.Enqueue(e.Data ?? "");
        process.Start();
        // Asynchronous reading can only begin after Start, and without it the handlers above never
        // fire.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>The settings as an INI file; <paramref name="agent"/> goes on under [Agent].</summary>
    public string Ini(string key, string agent = "") => $"BaseUri={BaseUri}\nApiKey={key}\nFileStorage={Sub("storage")}\n" +
        $"[WorkConfigs]\nPath={Sub("work")}\n[Plugins]\nCSharpPath={Sub("plugins")}\n[Buffer]\nBufferPath={Sub("buffer")}\n" +
        $"[Agent]\nName=agent\n{agent}";

    /// <summary>
    /// Every category shares this one logger, so all messages land in the same Log queue.
    /// </summary>
    ILogger ILoggerProvider.CreateLogger(string categoryName) => this;
    /// <summary>
    /// Kept empty so that a host disposing its providers leaves this instance usable.
    /// </summary>
    void IDisposable.Dispose() { }
    IDisposable? ILogger.BeginScope<TState>(TState state) => null;
    /// <summary>
    /// Every level is enabled, so nothing is filtered out before it reaches Log.
    /// </summary>
    bool ILogger.IsEnabled(LogLevel logLevel) => true;

    void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter) => Log.Enqueue(formatter(state, exception));
}
