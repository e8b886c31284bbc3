/*
 * Outcome of an agent registration, built through static factory methods. Only Success carries
 * work configs and an API version. Every failure factory sets Result to Failure with a fixed
 * message, and leaves WorkConfigs empty and ApiVersion as an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;

namespace Ixtalor.Core.Models.Agents.Scheduler
{
    public class AgentRegistrationResult
    {
        public string ApiVersion { get; set; } = string.Empty;
        public AgentRegistrationResultTypes Result { get; set; }
        public string? Message { get; set; }
        public IEnumerable<WorkConfigInfo> WorkConfigs { get; set; } = Enumerable.Empty<WorkConfigInfo>();

        public static AgentRegistrationResult Success(IEnumerable<WorkConfigInfo> workConfigs, string apiVersion)
        {
            return new AgentRegistrationResult
                {
                    Result = AgentRegistrationResultTypes.Success,
                    Message = "Agent has been successfully registered.",
                    WorkConfigs = workConfigs,
                    ApiVersion = apiVersion
                };
        }

        /// <summary>
        /// This factory and AgentNotFound both set Result to Failure, so callers can tell them
        /// apart only by Message.
        /// </summary>
        public static AgentRegistrationResult AgentAlreadyRegistered()
        {
            return new AgentRegistrationResult
                {
                    Result = AgentRegistrationResultTypes.Failure,
                    Message = "Agent has been already registered."
                };
        }

        public static AgentRegistrationResult AgentNotFound()
        {
            return new AgentRegistrationResult
                {
                    Result = AgentRegistrationResultTypes.Failure,
                    Message = "Agent is not found."
                };
        }

        /// <summary>
        /// The key goes into the message verbatim, and the same text is used whether the key is
        /// unknown or has expired.
        /// </summary>
        public static AgentRegistrationResult KeyNotFound(string key)
        {
            return new AgentRegistrationResult
                {
                    Result = AgentRegistrationResultTypes.Failure,
                    Message = $"Agent has not been added because token {key} is not found or has expired."
                };
        }
    }
}
