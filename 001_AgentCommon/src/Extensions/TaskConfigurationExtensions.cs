using Agent.Common.Models;

namespace Agent.Common.Extensions;

/// <summary>
///     Uses to obtain agent task execution timeout value.
/// </summary>
public static class TaskConfigurationExtensions
{
    /// <summary>
    ///     Gets task timeout.
    /// </summary>
    /// <param name="config">Work configuration.</param>
    /// <param name="defaultValue">Default value.</param>
    /// <returns>Timeout.</returns>
    public static TimeSpan GetTaskTimeout(this CommonTaskConfiguration? config, TimeSpan defaultValue)
    {
        // A null config yields the default.
        if (config is null)
            return defaultValue;

        var timeout = defaultValue;
        var timeoutInSeconds = config.Timeout;
        // Zero or a negative Timeout keeps the default; for example 45 gives 00:00:45.
        if (timeoutInSeconds > 0)
            timeout = TimeSpan.FromSeconds(timeoutInSeconds);

        return timeout;
    }
}
