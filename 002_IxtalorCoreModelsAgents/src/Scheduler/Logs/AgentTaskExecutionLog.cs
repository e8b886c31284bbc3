/*
 * Output log of a task run, keyed by the task event id. It starts with no lines, and each typed
 * line defaults to the Information type and empty text.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixtalor.Core.Models.Agents.Scheduler.Logs
{
    /// <summary>
    /// Задача должна возвращать лог запуска
    /// </summary>
    public class AgentTaskExecutionLog
    {
        public System.Guid TaskEventId { get; set; }

        public IEnumerable<AgentTaskExecutionLogLine> OutputLines { get; set; } = Enumerable.Empty<AgentTaskExecutionLogLine>();
    }

    public class AgentTaskExecutionLogLine
    {
        public AgentTaskExecutionLogLineTypes Type { get; set; } = AgentTaskExecutionLogLineTypes.Information;

        public string Value { get; set; } = string.Empty;
    }
}
