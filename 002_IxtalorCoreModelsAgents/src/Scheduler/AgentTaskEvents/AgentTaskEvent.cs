/*
 * Event that hands a task to an agent run. It is stamped with its own id, a launch id and a
 * creation time.
 */
using System;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;

namespace Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents
{
    public class AgentTaskEvent
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Уникальный идентификатор запуска(экземпляр выполнения), полезен для внешних источников селекции, и тд
        /// </summary>
        public Guid AgentTaskLaunchId { get; set; } = Guid.NewGuid();

        public AgentTaskInfo TaskInfo { get; set; } = new AgentTaskInfo();

        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

        public AgentTaskEvent()
        {
        }

        /// <summary>
        /// The event Id and CreatedAt still come from the property initializers; only the task and
        /// the launch id are supplied here.
        /// </summary>
        public AgentTaskEvent(AgentTaskInfo taskInfo, Guid agentTaskLaunchId)
        {
            TaskInfo = taskInfo;
            AgentTaskLaunchId = agentTaskLaunchId;
        }
    }
}
