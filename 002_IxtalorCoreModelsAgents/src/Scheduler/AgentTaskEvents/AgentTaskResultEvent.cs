/*
 * Extends AgentTaskResult with the event id, task id and userspace id, plus a timestamp.
 */
using System;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskArtifacts;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskStorage;

namespace Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents
{
    public class AgentTaskResultEvent : AgentTaskResult
    {
        public Guid Id { get; set; }
        public long TaskId { get; set; }
        public long UserspaceId { get; set; }
        public DateTimeOffset Timestamp { get; set; }

        public AgentTaskResultEvent()
        {
        }

        /// <summary>
        /// Copies the result members by reference, so Artifacts and GlobalStorage are shared with
        /// taskResult rather than cloned. Timestamp is the local time of this call, not the time
        /// the event was created.
        /// </summary>
        public AgentTaskResultEvent(AgentTaskEvent taskEvent, AgentTaskResult taskResult)
        {
            Id = taskEvent.Id;
            TaskId = taskEvent.TaskInfo.Id;
            UserspaceId = taskEvent.TaskInfo.UserspaceId;
            Timestamp = DateTimeOffset.Now;

            Status = taskResult.Status;
            Message = taskResult.Message;
            Artifacts = taskResult.Artifacts;
            GlobalStorage = taskResult.GlobalStorage;
            Output = taskResult.Output;
        }
    }
}
