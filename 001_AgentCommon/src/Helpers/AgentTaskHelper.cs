/*
 * Wraps a message in an AgentTaskResult with Error status, for tasks that fail before producing
 * their own result.
 */
using Ixtalor.Core.Models.Agents.Scheduler;

namespace Agent.Common.Helpers
{
    public static class AgentTaskHelper
    {
        public static AgentTaskResult ErrorResult(string message)
            => new AgentTaskResult
            {
                Status = AgentTaskExecutingStatuses.Error,
                Message = message
            };
    }
}
