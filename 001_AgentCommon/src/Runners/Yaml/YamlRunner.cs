/*
 * Runs a task's YAML script through the YamlEngine and turns the engine's result into a scheduler
 * result event. Process and ProcessContinuously share the same input preparation: PrepareVariables
 * builds the vars and storage sections from the task, its holder's parameters and the global
 * storage, and PrepareSystemParams adds the userspace, base URI and task id. Only Process writes
 * the engine's stored values back into the returned event's global storage, in the same JSON form
 * that PrepareVariables reads.
 */
using Agent.Common;
using Agent.Common.Services;
using Mapster;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.YamlEngine;
using Ixtalor.YamlEngine.Models;
using Ixtalor.YamlEngine.Models.YamlEventArgs;
using Ixtalor.YamlEngine.Services;
using Newtonsoft.Json;

namespace Agent.Common.Runners.Yaml
{
    public class YamlRunner : IRunner
    {
        /// <summary>
        /// Keeps date-like strings as strings instead of DateTime when reading the session and
        /// storage JSON.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None
        };
        private readonly IYamlEngineContext _yamlEngine;

        public YamlRunner(IEventContext eventContext, YamlEngineContextFactory yamlEngineContextFactory)
        {
            _yamlEngine = yamlEngineContextFactory.CreateContext();

            // The null check happens only once, here, but the lambda reads
            // eventContext.OnBeforePluginRun at each call, so a handler set later is used only if
            // one was already set at construction.
            if (eventContext.OnBeforePluginRun != null)
            {
                _yamlEngine.OnBeforePluginRun(x =>
                {
                    return eventContext.OnBeforePluginRun(x.Adapt<Common.Events.BeforeAgentPluginRunArgs>());
                });
            }
        }
        public async Task<AgentTaskResultEvent> Process(AgentTaskEvent taskEvent, CancellationToken cancellationToken = default)
        {
            var variables = PrepareVariables(taskEvent);
            var systemParams = PrepareSystemParams(taskEvent);

            var result = await _yamlEngine.Process(taskEvent.TaskInfo.Script, variables, systemParams, cancellationToken);

            return new AgentTaskResultEvent(taskEvent, result.Adapt<Ixtalor.Core.Models.Agents.Scheduler.AgentTaskResult>())
            {
                GlobalStorage = { Value = JsonConvert.SerializeObject(result.StoredValues) }
            };
        }
        public async Task ProcessContinuously(AgentTaskEvent taskEvent, CancellationToken cancellationToken = default)
        {
            var variables = PrepareVariables(taskEvent);
            var systemParams = PrepareSystemParams(taskEvent);

            // Nothing is returned here, so stored values from a continuous run are not written
            // back.
            await _yamlEngine.ProcessContinuously(taskEvent.TaskInfo.Script, variables, systemParams, cancellationToken);
        }

        private static Dictionary<string, object> PrepareVariables(AgentTaskEvent taskEvent)
        {
            // Duplicate variable names make ToDictionary throw.
            var taskvariables = taskEvent.TaskInfo.Variables.ToDictionary(x => x.Name, x => x.Value);

            // A null storage value and a JSON null both end up as an empty dictionary.
            var sessionVariables = JsonConvert.DeserializeObject<Dictionary<string, object>>(taskEvent.TaskInfo.HolderInfo.Parameters.ToString()!, _jsonSerializerSettings) ?? new Dictionary<string, object>();
            var globalStorage = JsonConvert.DeserializeObject<Dictionary<string, object>>(taskEvent.TaskInfo.GlobalStorage.Value ?? "{}", _jsonSerializerSettings) ?? new Dictionary<string, object>();

            return new Dictionary<string, object>
            {
                { "vars", MergeVariables(taskvariables, sessionVariables) },
                { "storage", globalStorage }
            };
        }

        private static Dictionary<string, object> PrepareSystemParams(AgentTaskEvent taskEvent)
        {
            return new Dictionary<string, object>
            {
                { "userspaceId", taskEvent.TaskInfo.UserspaceId },
                { "baseUri", taskEvent.TaskInfo.UserspaceDomain },
                { "taskId", taskEvent.TaskInfo.Id }
            };
        }

        /// <summary>
        /// Copies source, then lets destination overwrite it: task vars {a:1,b:2} and session vars
        /// {b:3,c:4} give {a:1,b:3,c:4}. Neither input is changed.
        /// </summary>
        private static IDictionary<string, object> MergeVariables(IDictionary<string, object> source, IDictionary<string, object> destination)
        {
            var result = new Dictionary<string, object>();
            foreach (var pair in source)
                result.TryAdd(pair.Key, pair.Value);

            foreach (var pair in destination)
            {
                if (result.ContainsKey(pair.Key))
                    result[pair.Key] = pair.Value;
                else
                    result.TryAdd(pair.Key, pair.Value);
            }
            return result;
        }
    }
}
