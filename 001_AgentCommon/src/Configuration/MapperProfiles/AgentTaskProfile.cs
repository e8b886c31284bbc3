/*
 * Mapster mapping rules from the YAML engine's result and send-settings types to the scheduler's
 * agent task models.
 */
using Mapster;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskArtifacts;
using Ixtalor.YamlEngine.Models;
using Ixtalor.YamlEngine.Models.Yaml;

namespace Agent.Common.Configuration.MapperProfiles;

/// <summary>
///     Agent task profile.
/// </summary>
public class AgentTaskProfile : IRegister
{
    /// <summary>
    ///     Mapping settings.
    /// </summary>
    /// <param name="config">Config.</param>
    public void Register(TypeAdapterConfig config)
    {
        // Every mapped result gets status Success, whatever the source holds. Message,
        // GlobalStorage and Output are left at their defaults here.
        config.NewConfig<YamlResult, AgentTaskResult>()
                .Map(dst => dst.Status, _ => AgentTaskExecutingStatuses.Success)
                .Ignore(dst => dst.Message)
                .Ignore(dst => dst.GlobalStorage)
                .Ignore(dst => dst.Output);

            // This pair and the ones below use Mapster's default matching of members by name.
            config.NewConfig<YamlResultArtifact, AgentTaskArtifact>();

            config.NewConfig<YamlResultSendSettings, AgentTaskSendSettings>();

            config.NewConfig<YamlRabbitMqSettings, RabbitMqSettings>();

            config.NewConfig<YamlApiRequestSettings, ApiRequestSettings>();
    }
}
