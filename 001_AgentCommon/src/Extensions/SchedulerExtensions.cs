using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.Logs;

namespace Agent.Common.Extensions;

/// <summary>
///     Scheduler extensions.
/// </summary>
public static class SchedulerExtensions
{
    /// <summary>
    ///     Compress long result data.
    /// </summary>
    /// <param name="result">Result.</param>
    /// <returns>Compressed result.</returns>
    public static AgentTaskResult Compress(this AgentTaskResult result)
    {
        // Message and Output are each cut to their first 1000 characters, for example 2500
        // characters become 1000; null, empty or shorter values stay as they are.
        if (!string.IsNullOrEmpty(result.Message) &&
            result.Message.Length > 1000)
            result.Message = result.Message.Substring(0, 1000);

        if (!string.IsNullOrEmpty(result.Output) &&
            result.Output.Length > 1000)
            result.Output = result.Output.Substring(0, 1000);

        // The same instance is changed in place and returned, so the caller's object is truncated
        // too.
        return result;
    }

    /// <summary>
    ///     Convert log type number to letter.
    /// </summary>
    /// <param name="logType">Log message type.</param>
    public static string Convert(this AgentTaskExecutionLogLineTypes logType)
    {
        // Values that are not listed, including ones added to the enum later, fall back to "INF".
        return logType switch
        {
            AgentTaskExecutionLogLineTypes.Debug => "DBG",
            AgentTaskExecutionLogLineTypes.Information => "INF",
            AgentTaskExecutionLogLineTypes.Warning => "WRN",
            AgentTaskExecutionLogLineTypes.Error => "ERR",
            AgentTaskExecutionLogLineTypes.Fatal => "FTL",
            _ => "INF"
        };
    }
}
