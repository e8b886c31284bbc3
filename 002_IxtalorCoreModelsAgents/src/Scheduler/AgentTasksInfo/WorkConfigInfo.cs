/*
 * Work script returned in a successful AgentRegistrationResult, with the same id, name, script and
 * userspace fields as AgentTaskInfo.
 */
namespace Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo
{
    public class WorkConfigInfo
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public AgentTaskScriptTypes ScriptType { get; set; }
        public string Script { get; set; } = string.Empty;
        public long UserspaceId { get; set; }
        public string UserspaceDomain { get; set; } = string.Empty;
    }
}
