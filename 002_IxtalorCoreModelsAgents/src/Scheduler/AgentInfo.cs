/*
 * Describes an agent: its key, name, platform, version, slot count, IP, labels, local work
 * scripts, plugins and connection settings. The collections start empty rather than null, and the
 * operating system type is serialized as its enum name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Ixtalor.Core.Models.Agents.Scheduler.AgentConfigs;
using Ixtalor.Core.Models.Agents.Types;

namespace Ixtalor.Core.Models.Agents.Scheduler
{
    public class AgentInfo
    {
        public string Key { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string? Description { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public OperationSystemType OperationSystemType { get; set; }
        public string? Version { get; set; }
        public int SlotsCount { get; set; }
        public string? Ip { get; set; }
        public IEnumerable<string> Labels { get; set; } = Enumerable.Empty<string>();
        /// <summary>
        /// An agent counts as static only when Name holds a non-whitespace value, so a name of "  "
        /// gives false.
        /// </summary>
        public bool IsStatic => !string.IsNullOrWhiteSpace(Name);
        public IEnumerable<AgentLocalWorkConfig> WorkConfigs { get; set; } = Enumerable.Empty<AgentLocalWorkConfig>();
        public IEnumerable<SchedulerAgentPlugin> Plugins { get; set; } = Enumerable.Empty<SchedulerAgentPlugin>();
        public SchedulerConnectConfig ConnectConfig { get; set; } = new SchedulerConnectConfig();
    }
}
