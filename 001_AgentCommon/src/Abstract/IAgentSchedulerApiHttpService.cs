using Agent.Common.Models;

namespace Agent.Common.Abstract;

/// <summary>
///     HTTP calls to the scheduler's API.
/// </summary>
public interface IAgentSchedulerApiHttpService
{
    /// <summary>
    ///     Gets the scheduler's version.
    /// </summary>
    /// <returns>Scheduler version.</returns>
    Task<SchedulerVersion> GetVersion();
}
