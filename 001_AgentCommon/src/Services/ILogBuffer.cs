using Ixtalor.Core.Models.Agents.Scheduler.Logs;

namespace Agent.Common.Services;

/// <summary>
/// Буфер логов задач.
/// </summary>
public interface ILogBuffer
{
    /// <summary>
    /// Добавляет строку лога задачи.
    /// </summary>
    /// <param name="taskEventId">Идентификатор события задачи.</param>
    /// <param name="log">Строка лога.</param>
    /// <param name="type">Тип строки.</param>
    void AddLog(Guid taskEventId, string log, AgentTaskExecutionLogLineTypes type);

    /// <summary>
    /// Добавляет строки лога задачи.
    /// </summary>
    /// <param name="taskEventId">Идентификатор события задачи.</param>
    /// <param name="logs">Строки лога.</param>
    void AddLogs(Guid taskEventId, IEnumerable<AgentTaskExecutionLogLine> logs);

    /// <summary>
    /// Забирает накопленные логи и очищает буфер.
    /// </summary>
    /// <returns>Логи задач.</returns>
    Task<IEnumerable<AgentTaskExecutionLog>> FetchLogs();

    /// <summary>
    /// Забирает весь вывод задачи одной строкой.
    /// </summary>
    /// <param name="taskEventId">Идентификатор события задачи.</param>
    /// <returns>Вывод задачи.</returns>
    string GetOutput(Guid taskEventId);
}
