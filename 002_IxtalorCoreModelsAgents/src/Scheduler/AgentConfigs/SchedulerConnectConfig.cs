/*
 * A name and content text pair, both empty by default, carried as the ConnectConfig of AgentInfo.
 */
namespace Ixtalor.Core.Models.Agents.Scheduler.AgentConfigs
{
    public class SchedulerConnectConfig
    {
        public string Name { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
    }
}
