/*
 * A named local work script for an agent, with Yaml as the default script type.
 */
namespace Ixtalor.Core.Models.Agents.Scheduler.AgentConfigs
{
    public class AgentLocalWorkConfig
    {
        public string Name { get; set; } = string.Empty;
        public AgentTaskScriptTypes ScriptType { get; set; } = AgentTaskScriptTypes.Yaml;
        public string Script { get; set; } = string.Empty;
    }
}
