/*
 * Nullable string that AgentTaskResult and AgentTaskInfo use as JSON storage.
 */
namespace Ixtalor.Core.Models.Agents.Scheduler.AgentTaskStorage
{
    public class AgentTaskGlobalStorage
    {
        public string? Value { get; set; }
    }
}
