/*
 * Runs a YAML job specification: the text is deserialized, validated and rendered with merged
 * variables. Every job then starts at once, and its steps run in order as shell commands, plugin
 * calls or both. Variables move as fresh dictionaries merged at each level: system parameters,
 * then inputs, then yaml, job and step env. A deeper level overrides a shallower one without
 * changing it. Process runs ordinary jobs, gathers their stored values and zips artifact paths
 * into files under the configured storage. ProcessContinuously runs continuous jobs, whose init
 * step feeds each plugin result or shell result through the job's steps, while events and one
 * plugin hook report progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Force.DeepCloner;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Plugins.Services;
using Ixtalor.ShellProvider.Helpers;
using Ixtalor.ShellProvider.Models;
using Ixtalor.ShellProvider.Services;
using Ixtalor.YamlEngine.Configuration;
using Ixtalor.YamlEngine.Exceptions;
using Ixtalor.YamlEngine.Helpers;
using Ixtalor.YamlEngine.Models;
using Ixtalor.YamlEngine.Models.Yaml;
using Ixtalor.YamlEngine.Models.Yaml.Abstract;
using Ixtalor.YamlEngine.Models.YamlEventArgs;
using Yaml = Ixtalor.YamlEngine.Models.Yaml;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Ixtalor.YamlEngine.Services.Implementation;

public class DefaultYamlEngine : IYamlEngineContext, IYamlEngine {
    private readonly ILogger<DefaultYamlEngine> _logger;
    private readonly IPluginManager _pluginManager;
    private readonly IShellProvider _shellProvider;
    /// <summary>
    /// Directory where Zip writes artifact archives, read once from the options at construction.
    /// </summary>
    private readonly string _fileStoragePath;
    /// <summary>
    /// Holds a single plugin hook, and each registration replaces the previous one. When it is set,
    /// it is awaited before every plugin lookup, so a slow hook delays that step.
    /// </summary>
    private Func<BeforePluginRunArgs, Task>? _onBeforePluginRun;

    /// <summary>
    /// Events are raised synchronously inside the running job, so a handler that throws fails that
    /// job or step. Jobs run concurrently, so a handler can be called from several jobs at once.
    /// </summary>
    public event EventHandler<BeforeJobRunArgs>? OnBeforeJobRun;
    public event EventHandler<AfterJobRunArgs>? OnAfterJobRun;
    public event EventHandler<BeforeStepRunArgs>? OnBeforeStepRun;
    public event EventHandler<AfterStepRunArgs>? OnAfterStepRun;

    public DefaultYamlEngine(IOptions<YamlEngineOptions> options, ILogger<DefaultYamlEngine> logger,
        IPluginManager pluginManager, IShellProvider shellProvider) {
        _logger = logger;
        _pluginManager = pluginManager;
        _shellProvider = shellProvider;
        _fileStoragePath = options.Value.FileStorage;
    }

    /// <summary>
    /// Регистрация метода перехвата запуска плагина
    /// </summary>
    /// <param name="handler"></param>
    public void OnBeforePluginRun(Func<BeforePluginRunArgs, Task> handler) {
        _onBeforePluginRun = handler;
    }

    /// <summary>
    /// Процессинг yaml-спецификации
    /// </summary>
    /// <param name="script">Yaml-спецификациия</param>
    /// <param name="variables">Входные переменные</param>
    /// <param name="systemParams">Параметры, доступные в плагинах</param>
    /// <param name="cancellationToken">Токен отмены запроса</param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public async Task<YamlResult> Process(string script, IDictionary<string, object> variables,
        IReadOnlyDictionary<string, object> systemParams, CancellationToken cancellationToken = default) {
        // Parsing gives each job its position as Index. Validation then rejects structural errors
        // before anything is rendered or run.
        YamlActions? yaml = ParseScript(script);

        ValidateYamlActions(yaml);

        // The base seeds empty env and outputs maps, then system parameters, then input variables
        // last, so an input wins on the same key; for example systemParams {x: 1} with variables
        // {x: 2} leave x = 2.
        IDictionary<string, object> systemVariables = MergeVariables(new Dictionary<string, object>() {
            { "env", new Dictionary<string, object>() },
            { "outputs", new Dictionary<string, object>() }
        }, systemParams, variables);

        yaml.Render(systemVariables);

        IEnumerable<YamlJob> jobs = yaml.Jobs;

        // Shell precedence, from highest to lowest: step setting, job setting, this yaml setting,
        // then the platform default.
        string shell = yaml.Settings.Shell ?? OperatingSystemHelper.GetDefaultShell();
        IDictionary<string, string> yamlEnvVars = yaml.Env;

        var jobTasks = new List<Task>();

        // Every job continuation writes here, and they may finish concurrently, so a concurrent
        // dictionary is used.
        var storedValues = new ConcurrentDictionary<string, object>();

        foreach (YamlJob job in jobs) {
            // RunJob is called right away for every job, so jobs run in parallel rather than one
            // after another. Each job gets its own YamlVariables wrapper over the same top-level
            // dictionaries.
            Task jobTask = RunJob(job, shell, new YamlVariables(yamlEnvVars, systemVariables, systemParams), cancellationToken)
                .ContinueWith(x => {
                    // Rethrowing ends the continuation with an exception, so Task.WhenAll below
                    // fails instead of the job's stores being merged. GetBaseException unwraps the
                    // AggregateException to the original error.
                    if (x.IsCanceled) {
                        throw new TaskCanceledException();
                    }

                    if (x.Exception != null) {
                        throw x.Exception.GetBaseException();
                    }

                    // Step stores merge in step order, then the job's own store, so a later step
                    // beats an earlier one and the job beats all steps; for example steps {k: 1},
                    // {k: 2} and job {k: 3} give k = 3.
                    IDictionary<string, object> storeInRoot = new Dictionary<string, object>();
                    foreach (YamlStep step in job.Steps) {
                        storeInRoot = MergeVariables(storeInRoot, step.Store);
                    }

                    storeInRoot = MergeVariables(storeInRoot, job.Store);

                    // Across jobs, the continuation that finishes last wins a shared key, so
                    // duplicate keys depend on completion order.
                    foreach (KeyValuePair<string, object> kv in storeInRoot) {
                        storedValues.AddOrUpdate(kv.Key, kv.Value, (key, value) => storedValues[key] = kv.Value);
                    }
                }, cancellationToken);
            jobTasks.Add(jobTask);
        }

        // WhenAll waits for every job even after one fails, then rethrows a failure, so artifacts
        // are processed only when all jobs succeed.
        await Task.WhenAll(jobTasks);

        var yamlResult = new YamlResult {
            StoredValues = storedValues
        };

        // Artifacts are read in job order after all jobs have ended, and each artifact with paths
        // creates a new zip file on disk.
        foreach (YamlJob job in jobs) {
            var artifacts = job.Artifacts.Select(ProcessArtifact).ToList();
            yamlResult.Artifacts = yamlResult.Artifacts.Concat(artifacts).ToList();
        }

        return yamlResult;
    }

    public Task ProcessContinuously(string script, IDictionary<string, object> variables,
        IReadOnlyDictionary<string, object> systemParams, CancellationToken cancellationToken = default) {
        // The whole parse, validate and run cycle goes to RetryHelper.Start with a handler that
        // logs each exception it receives.
        return RetryHelper.Start(() => ProcessContinuouslyInternal(script, variables, systemParams, cancellationToken),
            ex => { _logger.LogError(ex, "Error while executing script continuously."); });
    }

    /// <summary>
    /// Валидация YAML-спецификации
    /// </summary>
    /// <param name="actions">Объект YAML-спецификации</param>
    /// <exception cref="YamlValidationException">Исключение валидации YAML-спецификации</exception>
    public void ValidateYamlActions(YamlActions actions) {
        // Only null is rejected here. Empty lists pass, so a script with no jobs of either kind is
        // valid.
        if (actions.Jobs == null) {
            throw new YamlValidationException("invalid jobs specification");
        }

        if (actions.ContinuousJobs == null) {
            throw new YamlValidationException("invalid continuous-jobs specification");
        }

        // A script holds either regular jobs or continuous jobs, matching the separate Process and
        // ProcessContinuously entry points.
        if (actions.ContinuousJobs.Any() && actions.Jobs.Any()) {
            throw new YamlValidationException("jobs cannot be defined together with continuous-jobs");
        }

        foreach (YamlJob job in actions.Jobs) {
            // Each step must name a shell command or a plugin, and whitespace-only text counts as
            // missing. A step with both is accepted and runs both.
            if (job.Steps == null || job.Steps.Any(x => string.IsNullOrWhiteSpace(x.Run) && string.IsNullOrWhiteSpace(x.Plugin))) {
                throw new YamlValidationException("invalid step specification for job " + job.Name);
            }

            if (job.Artifacts == null) {
                throw new YamlValidationException("invalid artifact specification for job " + job.Name);
            }
        }

        foreach (YamlContinuousJob job in actions.ContinuousJobs) {
            // The init step may be absent, but when present it needs a command or a plugin like
            // any other step.
            if (job.InitStep != null && string.IsNullOrWhiteSpace(job.InitStep.Run) && string.IsNullOrWhiteSpace(job.InitStep.Plugin)) {
                throw new YamlValidationException("invalid specification for initial step in continuous job " + job.Name);
            }

            if (job.Steps == null || job.Steps.Any(x => string.IsNullOrWhiteSpace(x.Run) && string.IsNullOrWhiteSpace(x.Plugin))) {
                throw new YamlValidationException("invalid step specification for job " + job.Name);
            }
        }
    }

    /// <summary>
    /// Парсинг YAML-спецификации
    /// </summary>
    /// <param name="script">YAML-спецификация</param>
    /// <returns>Объект YAML-спецификации</returns>
    /// <exception cref="ArgumentException">Невалидная YAML-спецификация</exception>
    public YamlActions ParseScript(string script) {
        YamlActions yaml = _deserializer.Deserialize<YamlActions>(script);
        // Jobs and continuous jobs are numbered separately, so both lists start at Index 0.
        foreach ((YamlJob job, int index) in yaml.Jobs.Select((x, i) => (x, i))) {
            job.Index = index;
        }

        foreach ((YamlContinuousJob job, int index) in yaml.ContinuousJobs.Select((x, i) => (x, i))) {
            job.Index = index;
        }

        yaml.SetOriginalScript(script);
        return yaml;
    }

    private async Task ProcessContinuouslyInternal(string script, IDictionary<string, object> variables,
        IReadOnlyDictionary<string, object> systemParams, CancellationToken cancellationToken = default) {
        YamlActions? yaml = ParseScript(script);

        ValidateYamlActions(yaml);

        IDictionary<string, object> yamlSystemVariables = MergeVariables(new Dictionary<string, object>() {
            { "env", new Dictionary<string, object>() },
            { "outputs", new Dictionary<string, object>() }
        }, systemParams, variables);

        yaml.Render(yamlSystemVariables);

        IEnumerable<YamlContinuousJob> jobs = yaml.ContinuousJobs;

        string shell = yaml.Settings.Shell ?? OperatingSystemHelper.GetDefaultShell();
        IDictionary<string, string> yamlEnvVars = yaml.Env;

        var jobTasks = new List<Task>();
        // Failures are logged and collected instead of rethrown, so the final AggregateException
        // carries every failed job, not just one.
        var exceptions = new List<Exception>();

        foreach (var job in jobs) {
            Task jobTask = RunContinuousJob(job, shell, new YamlVariables(yamlEnvVars, yamlSystemVariables, systemParams), cancellationToken)
                .ContinueWith(x => {
                    // Cancellation is still rethrown, so a cancelled run surfaces through
                    // Task.WhenAll instead of being logged as a job failure.
                    if (x.IsCanceled) {
                        throw new TaskCanceledException();
                    }

                    if (x.Exception != null) {
                        Exception ex = x.Exception.GetBaseException();
                        _logger.LogError(ex, "Job {JobName} failed.", job.Name);
                        // The continuations can run in parallel, so the list is locked.
                        lock (exceptions) {
                            exceptions.Add(ex);
                        }
                    }
                }, cancellationToken);
            jobTasks.Add(jobTask);
        }

        await Task.WhenAll(jobTasks);

        // Raised only after every job has ended, with one inner exception per failed job.
        if (exceptions.Count > 0) {
            throw new AggregateException(exceptions);
        }
    }

    private async Task RunJob(YamlJob job, string shell, YamlVariables vars, CancellationToken cancellationToken) {
        // Raised before the try, so a handler that throws fails the job without an AfterJobRun
        // event.
        OnBeforeJobRun?.Invoke(this, new BeforeJobRunArgs(job.Name));

        try {
            // The job is rendered with the top-level inputs only, before the job env or any step
            // outputs exist.
            job.Render(vars.Inputs);

            string jobShell = job.Settings.Shell ?? shell;
            IDictionary<string, string> jobEnvVars = MergeVariables(vars.Env, job.Env);

            // The env key is replaced by yaml env merged with job env; for example yaml {A: 1} and
            // job {A: 2, B: 3} give env {A: 2, B: 3}.
            IDictionary<string, object> jobVars = MergeVariables(vars.Inputs, new Dictionary<string, object>() {
                { "env", jobEnvVars },
            });


            IDictionary<string, object> jobOutputs = new Dictionary<string, object>();

            // Steps run strictly in order, and after each one the cumulative outputs are set under
            // outputs, so a step sees all earlier results. For example, step1 {a: 1} then step2
            // {a: 2, b: 3} leave outputs {a: 2, b: 3}.
            foreach (YamlStep step in job.Steps) {
                await RunStep(job, step, jobShell, new YamlVariables(jobEnvVars, jobVars, vars.System), cancellationToken);
                jobOutputs = MergeVariables(jobOutputs, step.Outputs);

                jobVars = MergeVariables(jobVars, new Dictionary<string, object>() {
                    { "outputs", jobOutputs },
                });
            }

            // Postrender receives the final variables, with all step outputs, and runs only if
            // every step succeeded.
            job.Postrender(jobVars);

            OnAfterJobRun?.Invoke(this, new AfterJobRunArgs(job.Name, RunResultTypes.Success, null));
        }
        catch (Exception ex) {
            OnAfterJobRun?.Invoke(this, new AfterJobRunArgs(job.Name, RunResultTypes.Fail, ex.Message));
            throw;
        }
    }

    private async Task RunContinuousJob(YamlContinuousJob job, string shell, YamlVariables vars, CancellationToken cancellationToken) {
        OnBeforeJobRun?.Invoke(this, new BeforeJobRunArgs(job.Name));

        try {
            string jobShell = job.Settings.Shell ?? shell;
            IDictionary<string, string> jobEnvVars = MergeVariables(vars.Env, job.Env);

            IDictionary<string, object> jobVars = MergeVariables(vars.Inputs, new Dictionary<string, object>() {
                { "env", jobEnvVars },
            });

            // A continuous job runs only its init step here. Its steps run from inside the init
            // step, once for each result that step produces.
            await RunInitStep(job, jobShell, new YamlVariables(jobEnvVars, jobVars, vars.System), cancellationToken);

            OnAfterJobRun?.Invoke(this, new AfterJobRunArgs(job.Name, RunResultTypes.Success, null));
        }
        catch (Exception ex) {
            OnAfterJobRun?.Invoke(this, new AfterJobRunArgs(job.Name, RunResultTypes.Fail, ex.Message));
            throw;
        }
    }

    private async Task RunInitStep(YamlContinuousJob job, string shell, YamlVariables vars, CancellationToken cancellationToken) {
        // Validation lets a continuous job leave out its init step; such a job has nothing to run.
        if (job.InitStep is not YamlStep initStep) {
            return;
        }

        // Prerender uses the incoming variables before the step env is merged. Render follows with
        // the step env and an empty _outputs map.
        initStep.Prerender(vars.Inputs);

        string stepShell = initStep.Settings.Shell ?? shell;
        IDictionary<string, string> stepEnvVars = MergeVariables(vars.Env, initStep.Env);

        IDictionary<string, object> stepVars = MergeVariables(vars.Inputs, new Dictionary<string, object>() {
            { "env", stepEnvVars },
            { "_outputs", new Dictionary<string, object>() }
        });

        IDictionary<string, object> stepOutputs = new Dictionary<string, object>();

        initStep.Render(stepVars);

        // Plugin arguments are system parameters, then With, then WithSecured, with later ones
        // winning. The secured key names are passed separately as a list.
        IDictionary<string, object> stepTaskVars = MergeVariables(vars.System, initStep.With, initStep.WithSecured);
        List<string> stepSecuredVars = initStep.WithSecured.Keys.ToList();

        // A step may set both a plugin and a command; the plugin path runs first and the command
        // path afterwards.
        if (initStep.Plugin != null) {
            if (_onBeforePluginRun != null) {
                await _onBeforePluginRun(new BeforePluginRunArgs(initStep.Plugin));
            }

            var pluginInfo = _pluginManager.GetPluginByCommand(initStep.Plugin);

            // The plugin manager may call this once per result. stepOutputs and stepVars are
            // captured, so earlier results remain unless a later result or step overwrites the
            // same key.
            var callback = async (IDictionary<string, object> pluginResult) => {
                // The clone is taken before this result changes the init step, and the finally
                // block restores it, so each result is postrendered from the init step as it was
                // before.
                var copy = initStep.DeepClone();
                try {
                    stepOutputs = MergeVariables(stepOutputs, pluginResult);

                    // Outputs are set under both _outputs and outputs, so the init step's
                    // expressions and the job's steps can both read them.
                    stepVars = MergeVariables(stepVars, new Dictionary<string, object>() {
                        { "_outputs", stepOutputs },
                        { "outputs", stepOutputs }
                    });

                    initStep.Postrender(stepVars);

                    // Выполняем шаги внутри шага инициализации
                    foreach (YamlStep step in job.Steps) {
                        await RunStep(job, step, stepShell, new YamlVariables(stepEnvVars, stepVars, vars.System), cancellationToken);
                        stepOutputs = MergeVariables(stepOutputs, step.Outputs);

                        stepVars = MergeVariables(stepVars, new Dictionary<string, object>() {
                            { "_outputs", stepOutputs },
                            { "outputs", stepOutputs }
                        });
                    }

                    // Only keys declared in the init step's outputs go back to the plugin, valued
                    // from the accumulated outputs; for example declared {id: x, count: y} with
                    // accumulated {id: 5, shell: ok} return {id: 5, count: y}.
                    var outputs = IntersectVariables(initStep.Outputs, stepOutputs);

                    return outputs;
                }
                finally {
                    // initStep is a captured local, so the restored clone is what the next result
                    // and the shell path below use.
                    initStep = copy;
                }
            };

            await _pluginManager.RunPlugin(pluginInfo, stepTaskVars, stepSecuredVars, callback, cancellationToken);
        }

        if (initStep.Run != null) {
            // The Action runs this async body and waits for it, so the job's steps finish for a line
            // before the callback returns, and exceptions thrown here, including the ShellException,
            // reach the awaited ProcessWithCallback call.
            var runLine = async (ShellResult shellResult) => {
                // A non-empty Error ends the whole command run with a ShellException rather than
                // skipping this result.
                if (!string.IsNullOrEmpty(shellResult.Error)) {
                    throw new ShellException(shellResult.Error);
                }

                // Outputs and variables carry over between results as in the plugin path, and each
                // result's text is stored under the shell key.
                var copy = initStep.DeepClone();
                stepOutputs = MergeVariables(stepOutputs, new Dictionary<string, object>() {
                    { "shell", shellResult.Output }
                });

                stepVars = MergeVariables(stepVars, new Dictionary<string, object>() {
                    { "outputs", stepOutputs }
                });

                foreach (YamlStep step in job.Steps) {
                    await RunStep(job, step, stepShell, new YamlVariables(stepEnvVars, stepVars, vars.System), cancellationToken);
                    stepOutputs = MergeVariables(stepOutputs, step.Outputs);

                    stepVars = MergeVariables(stepVars, new Dictionary<string, object>() {
                        { "outputs", stepOutputs },
                    });
                }

                // Here the job, not the init step, is postrendered with this result's variables,
                // and then the init step is restored from the clone.
                job.Postrender(stepVars);
                initStep = copy;
            };
            var callback = new Action<ShellResult>(shellResult => runLine(shellResult).GetAwaiter().GetResult());

            await _shellProvider.ProcessWithCallback(stepShell, initStep.Run ?? string.Empty, stepEnvVars, callback, cancellationToken);
        }
    }

    private async Task RunStep(Job job, YamlStep step, string shell, YamlVariables vars, CancellationToken cancellationToken) {
        // Raised outside the try, like the job event, so a handler that throws fails the step
        // without an AfterStepRun event.
        OnBeforeStepRun?.Invoke(this, new BeforeStepRunArgs(job.Name, step.Name));

        try {
            step.Prerender(vars.Inputs);

            string? stepShell = step.Settings.Shell ?? shell;
            IDictionary<string, string> stepEnvVars = MergeVariables(vars.Env, step.Env);

            // _outputs starts empty and is filled only after the plugin and command finish.
            // outputs still holds earlier steps' results, and Postrender below reads both.
            IDictionary<string, object> stepVars = MergeVariables(vars.Inputs, new Dictionary<string, object>() {
                { "env", stepEnvVars },
                { "_outputs", new Dictionary<string, object>() }
            });

            IDictionary<string, object> stepOutputs = new Dictionary<string, object>();

            step.Render(stepVars);

            IDictionary<string, object> stepTaskVars = MergeVariables(vars.System, step.With, step.WithSecured);
            List<string> stepSecuredVars = step.WithSecured.Keys.ToList();

            if (step.Plugin != null) {
                if (_onBeforePluginRun != null) {
                    await _onBeforePluginRun(new BeforePluginRunArgs(step.Plugin));
                }

                var pluginInfo = _pluginManager.GetPluginByCommand(step.Plugin);

                // The plugin result becomes this step's outputs. A command run afterwards adds a
                // shell key beside them.
                var result = await _pluginManager.RunPlugin(pluginInfo, stepTaskVars, stepSecuredVars, cancellationToken);

                stepOutputs = MergeVariables(stepOutputs, result);
            }

            if (step.Run != null) {
                ShellResult? shellResult =
                    await _shellProvider.Process(stepShell, step.Run ?? string.Empty, stepEnvVars, cancellationToken);

                // Any error text fails the step, even when output was produced.
                if (!string.IsNullOrEmpty(shellResult.Error)) {
                    throw new ShellException(shellResult.Error);
                }

                stepOutputs = MergeVariables(stepOutputs, new Dictionary<string, object>() {
                    { "shell", shellResult.Output }
                });
            }

            stepVars = MergeVariables(stepVars, new Dictionary<string, object>() {
                { "_outputs", stepOutputs }
            });

            step.Postrender(stepVars);

            OnAfterStepRun?.Invoke(this, new AfterStepRunArgs(job.Name, step.Name, RunResultTypes.Success, null));
        }
        catch (Exception ex) {
            OnAfterStepRun?.Invoke(this, new AfterStepRunArgs(job.Name, step.Name, RunResultTypes.Fail, ex.Message));
            throw;
        }
    }

    /// <summary>
    /// Builds a new dictionary from source, then applies each destination in order, a later one
    /// overwriting an existing key; for example {a: 1, b: 2} with {b: 3, c: 4} gives {a: 1, b: 3,
    /// c: 4}. A repeated key inside source keeps its first value. Values are stored as they are, so
    /// nested dictionaries are shared.
    /// </summary>
    private static IDictionary<string, T> MergeVariables<T>(IEnumerable<KeyValuePair<string, T>> source, params IEnumerable<KeyValuePair<string, T>>[] destinations) {
        var newSource = new Dictionary<string, T>();

        foreach (var kv in source) {
            newSource.TryAdd(kv.Key, kv.Value);
        }

        foreach (IEnumerable<KeyValuePair<string, T>> destination in destinations) {
            foreach (KeyValuePair<string, T> kv in destination) {
                if (newSource.ContainsKey(kv.Key)) {
                    newSource[kv.Key] = kv.Value;
                }
                else {
                    newSource.TryAdd(kv.Key, kv.Value);
                }
            }
        }

        return newSource;
    }

    /// <summary>
    /// Объединяет только общие для двух словарей значения
    /// </summary>
    /// <param name="source">Исходый словарь</param>
    /// <param name="destinations">Словари назначения</param>
    /// <typeparam name="T">Тип значений словаря</typeparam>
    /// <returns></returns>
    private static IDictionary<string, T> IntersectVariables<T>(IEnumerable<KeyValuePair<string, T>> source, params IEnumerable<KeyValuePair<string, T>>[] destinations) {
        var newSource = new Dictionary<string, T>();

        foreach (var kv in source) {
            newSource.TryAdd(kv.Key, kv.Value);
        }

        foreach (IEnumerable<KeyValuePair<string, T>> destination in destinations) {
            foreach (KeyValuePair<string, T> kv in destination) {
                if (newSource.ContainsKey(kv.Key)) {
                    newSource[kv.Key] = kv.Value;
                }
            }
        }

        return newSource;
    }

    /// <summary>
    /// SendTo.System becomes the routing keys when present and stays null otherwise; the API
    /// setting passes through unchanged.
    /// </summary>
    private YamlResultArtifact ProcessArtifact(YamlArtifact artifact) {
        var sendTo = new YamlResultSendSettings() {
            RabbitMq = artifact.SendTo.System == null ? null : new YamlRabbitMqSettings() { RoutingKeys = artifact.SendTo.System.Keys },
            ApiRequest = artifact.SendTo.Api
        };

        var yamlStepArtifact = new YamlResultArtifact {
            Name = artifact.Name,
            Data = artifact.Data,
            Files = artifact.Files,
            SendTo = sendTo
        };

        // Without paths, the declared files are returned as they are. With paths, a single archive
        // is appended to the file list.
        if (!artifact.Paths.Any()) return yamlStepArtifact;

        string zipFile = Zip(artifact.Paths);
        yamlStepArtifact.Files = yamlStepArtifact.Files.Append(zipFile).ToList();

        return yamlStepArtifact;
    }

    private string Zip(IEnumerable<string> paths) {
        var filesPath = new List<string>();

        // GetFiles lists only the files directly in each path, not in subdirectories, and a
        // missing directory throws before the archive is created.
        foreach (string path in paths) {
            filesPath.AddRange(Directory.GetFiles(path));
        }

        // The name is timestamped to the millisecond and ends with a unique id, so two zips created
        // in the same millisecond don't collide; ZipFile.Open in Create mode throws if the file exists.
        string zipFilePath = Path.Combine(_fileStoragePath, $"task_artifact_{DateTimeOffset.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.zip");
        using ZipArchive archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Create);

        // Entries use the bare file name, so directory structure is flattened. The using
        // declaration disposes the archive when the method returns, which finishes writing the zip
        // file.
        foreach (string filePath in filesPath) {
            archive.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
        }

        return zipFilePath;
    }

    /// <summary>
    /// Hyphenated naming maps keys such as continuous-jobs to ContinuousJobs, and unknown keys are
    /// ignored rather than failing. Unquoted scalars are tried as typed values such as numbers or
    /// booleans instead of staying strings.
    /// </summary>
    private static readonly IDeserializer _deserializer = new DeserializerBuilder()
        .IgnoreUnmatchedProperties()
        .WithNamingConvention(HyphenatedNamingConvention.Instance)
        .WithAttemptingUnquotedStringTypeDeserialization()
        .Build();
}
