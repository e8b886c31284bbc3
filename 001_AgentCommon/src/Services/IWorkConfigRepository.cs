using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;

namespace Agent.Common.Services;

/// <summary>
///     Holds the local work configs and the ones to start.
/// </summary>
public interface IWorkConfigRepository
{
    /// <summary>
    ///     Loads the local work configs from <c>WorkConfigs:Path</c>.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task Load(CancellationToken cancellationToken);

    /// <summary>
    ///     Gets the local work configs.
    /// </summary>
    IEnumerable<WorkConfigInfo> GetLocal();

    /// <summary>
    ///     Gets the work configs to start.
    /// </summary>
    IEnumerable<WorkConfigInfo> GetToStart();

    /// <summary>
    ///     Sets the work configs to start.
    /// </summary>
    /// <param name="workConfigs">Work configs.</param>
    void SetToStart(IEnumerable<WorkConfigInfo> workConfigs);

    /// <summary>
    ///     Starts the work configs to start as continuous tasks.
    /// </summary>
    void StartAll();

    /// <summary>
    ///     Clears the work configs to start.
    /// </summary>
    void ClearToStart();
}
