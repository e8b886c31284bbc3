/*
 * Routes log messages written while an agent task runs into that task's log buffer. The current
 * task id lives in a static AsyncLocal, which BeginScope sets when the scope state is a dictionary
 * holding the task event id. Log then tags each message with that id and a line type derived from
 * the log level. Messages logged while no task id is set in the current flow are dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Agent.Common.Configuration;
using Microsoft.Extensions.Logging;
using Ixtalor.Core.Models.Agents.Scheduler.Logs;
namespace Agent.Common.Services.Implementation.Logger;

public class TaskLogger : ILogger
{
    private static readonly LogLevel _minLevel = LogLevel.Information;
    /// <summary>
    /// Static and async-local: shared by every TaskLogger instance, but each asynchronous flow sees
    /// its own value, so concurrent tasks keep their ids apart.
    /// </summary>
    private static readonly AsyncLocal<Guid?> _taskEventId = new AsyncLocal<Guid?>();
    private readonly ILogBuffer _logBuffer;

    public TaskLogger(ILogBuffer logBuffer)
    {
        _logBuffer = logBuffer;
    }

    public IDisposable BeginScope<TState>(TState state)
    {
        if (state is not Dictionary<string, object> keyValuePairs)
        {
            // Other state shapes, such as a bare Guid, are ignored.
            return null;
        }

        if (!keyValuePairs.TryGetValue(AppConstants.Logging.TaskEventId, out var taskEventIdObject))
        {
            return null;
        }

        // The id may be a Guid or its string form; ToString followed by TryParse accepts both.
        if (!Guid.TryParse(taskEventIdObject?.ToString(), out var guidValue))
        {
            return null;
        }

        // No disposable is returned, so nothing clears the id when the scope ends; it stays set in
        // this flow.
        _taskEventId.Value = guidValue;
        return null;
    }

    public bool IsEnabled(LogLevel logLevel) => logLevel >= _minLevel;

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception exception,
        Func<TState, Exception, string> formatter)
    {
        if (_taskEventId.Value == null)
        {
            return;
        }

        var message = formatter != null
            ? formatter.Invoke(state, exception)
            : state?.ToString();

        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // Critical is stored as Error; Trace and any other level are stored as Information.
        var type = logLevel switch
        {
            LogLevel.Debug => AgentTaskExecutionLogLineTypes.Debug,
            LogLevel.Information => AgentTaskExecutionLogLineTypes.Information,
            LogLevel.Warning => AgentTaskExecutionLogLineTypes.Warning,
            LogLevel.Error => AgentTaskExecutionLogLineTypes.Error,
            LogLevel.Critical => AgentTaskExecutionLogLineTypes.Error,
            _ => AgentTaskExecutionLogLineTypes.Information
        };

        _logBuffer.AddLog(_taskEventId.Value.Value, message, type);
    }
}
