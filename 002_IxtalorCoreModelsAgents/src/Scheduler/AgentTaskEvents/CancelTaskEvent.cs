/*
 * Names a task event by its id for cancellation.
 */
using System;

namespace Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents
{
    public class CancelTaskEvent
    {
        public Guid TaskEventId { get; set; }
    }
}
