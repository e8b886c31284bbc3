/*
 * Describes an artifact that a task produces. It has optional inline data and a list of files,
 * plus delivery settings that may name a RabbitMQ target, an HTTP request target, both or neither.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixtalor.Core.Models.Agents.Scheduler.AgentTaskArtifacts
{
    public class AgentTaskArtifact
    {
        public string? Name { get; set; }

        public string? Data { get; set; }

        public IEnumerable<string> Files { get; set; } = Enumerable.Empty<string>();

        public AgentTaskSendSettings SendTo { get; set; } = new AgentTaskSendSettings();
    }

    public class AgentTaskSendSettings
    {
        public RabbitMqSettings? RabbitMq { get; set; }

        public ApiRequestSettings? ApiRequest { get; set; }
    }

    /// <summary>
    /// HTTP delivery defaults to a POST with an application/json media type and no headers or query
    /// parameters. Uri starts empty.
    /// </summary>
    public class ApiRequestSettings
    {
        public string Method { get; set; } = "POST";

        public string Uri { get; set; } = string.Empty;

        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        public IDictionary<string, string> QueryParams { get; set; } = new Dictionary<string, string>();

        public string MediaType { get; set; } = "application/json";
    }

    public class RabbitMqSettings
    {
        public bool Batch { get; set; }

        public IEnumerable<string> RoutingKeys { get; set; } = Enumerable.Empty<string>();
    }
}
