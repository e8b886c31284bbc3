/*
 * Mapster mapping rules for plugin types. The assembly scan in HostBuilderExtensions picks them
 * up.
 */
using System;
using Agent.Common.Events;
using Mapster;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Plugins.Models;
using Ixtalor.YamlEngine.Models.YamlEventArgs;

namespace Agent.Common.Configuration.MapperProfiles;

/// <summary>
///     Agent plugin profile.
/// </summary>
public class AgentProfile : IRegister
{
    /// <summary>
    ///     Mapping settings.
    /// </summary>
    /// <param name="config">Config.</param>
    public void Register(TypeAdapterConfig config)
    {
        // Name comes from the nested PluginTask and Version is turned into a string. Other members
        // map by matching names.
        config.NewConfig<PluginInfo, SchedulerAgentPlugin>()
                .Map(dst => dst.Name, src => src.PluginTask.Name)
                .Map(dst => dst.Version, src => src.Version.ToString());


            config.NewConfig<BeforePluginRunArgs, BeforeAgentPluginRunArgs>();
    }
}
