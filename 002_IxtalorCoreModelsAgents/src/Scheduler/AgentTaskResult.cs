using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixtalor.Core.Models.Agents.Helpers;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskArtifacts;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskStorage;

namespace Ixtalor.Core.Models.Agents.Scheduler
{
    /// <summary>
    /// Result an agent returns for one task run. Status starts as Success, so a task only has to set it
    /// on failure.
    /// </summary>
    public class AgentTaskResult
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public AgentTaskExecutingStatuses Status { get; set; }

        public AgentTaskGlobalStorage GlobalStorage { get; set; } = new();

        public IEnumerable<AgentTaskArtifact> Artifacts { get; set; } = Enumerable.Empty<AgentTaskArtifact>();

        public string Output { get; set; } = string.Empty;

        public string? Message { get; set; }

        public AgentTaskResult()
        {
            Status = AgentTaskExecutingStatuses.Success;
        }

        /// <summary>
        /// Replaces the global storage text with camelCase JSON of the result. A null argument
        /// stores the JSON literal null.
        /// </summary>
        public void SetJsonStorage<T>(T result)
            where T : class
        {
            GlobalStorage.Value = JsonSerializer.Serialize(result, JsonHelper.CamelCaseOptions);
        }
    }
}
