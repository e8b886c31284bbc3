namespace Ixtalor.YamlEngine.Models.YamlEventArgs;

/// <summary>
/// Параметры события после выполнения задания
/// </summary>
public class AfterJobRunArgs : EventArgs {
    /// <summary>
    /// ctor.
    /// </summary>
    /// <param name="jobName">Имя задания</param>
    /// <param name="result">Результат выполнения</param>
    /// <param name="message">Текст ошибки</param>
    public AfterJobRunArgs(string jobName, RunResultTypes result, string? message) {
        JobName = jobName;
        Result = result;
        Message = message;
    }

    /// <summary>
    /// Имя задания
    /// </summary>
    public string JobName { get; }

    /// <summary>
    /// Результат выполнения
    /// </summary>
    public RunResultTypes Result { get; }

    /// <summary>
    /// Текст ошибки
    /// </summary>
    public string? Message { get; }
}
