/*
 * A plugin an agent reports, with its name, an optional version and a system flag.
 */
namespace Ixtalor.Core.Models.Agents.Scheduler
{
    public class SchedulerAgentPlugin
    {
        public string Name { get; set; } = string.Empty;
        public string? Version { get; set; }
        public bool System { get; set; }
    }
}
