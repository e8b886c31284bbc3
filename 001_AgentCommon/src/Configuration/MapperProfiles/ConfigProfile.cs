using Mapster;
using Ixtalor.Core.Models.Agents.Scheduler.AgentConfigs;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;

namespace Agent.Common.Configuration.MapperProfiles;

/// <summary>
///     Work config profiles.
/// </summary>
public class ConfigProfile : IRegister
{
    /// <summary>
    ///     Mapping settings.
    /// </summary>
    /// <param name="config">Config.</param>
    public void Register(TypeAdapterConfig config)
    {
        // The two maps chain, so WorkConfigInfo can become AgentLocalWorkConfig by going through
        // AgentTaskInfo.
        config.NewConfig<WorkConfigInfo, AgentTaskInfo>();
        config.NewConfig<AgentTaskInfo, AgentLocalWorkConfig>();
    }
}
