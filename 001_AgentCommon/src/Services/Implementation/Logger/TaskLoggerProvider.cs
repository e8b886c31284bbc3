/*
 * Hands out a new TaskLogger for every category, all writing to the single log buffer it was
 * given; the category name is not used.
 */
using System;
using Microsoft.Extensions.Logging;
namespace Agent.Common.Services.Implementation.Logger;

public class TaskLoggerProvider : ILoggerProvider
{
    private readonly ILogBuffer _logBuffer;

    public TaskLoggerProvider(ILogBuffer logBuffer)
    {
        _logBuffer = logBuffer;
    }

    public ILogger CreateLogger(string categoryName) => new TaskLogger(_logBuffer);

    public void Dispose() => GC.SuppressFinalize(this);
}
