/*
 * Holds CPU and RAM figures for an agent as 64-bit integers.
 */
namespace Ixtalor.Core.Models.Agents.Scheduler
{
    public class AgentStats
    {
        public long Cpu { get; set; }
        public long Ram { get; set; }
    }
}
