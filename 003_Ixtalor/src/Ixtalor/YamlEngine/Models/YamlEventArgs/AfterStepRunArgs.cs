namespace Ixtalor.YamlEngine.Models.YamlEventArgs;

/// <summary>
/// Параметры события после выполнения шага
/// </summary>
public class AfterStepRunArgs : EventArgs {
    /// <summary>
    /// ctor.
    /// </summary>
    /// <param name="jobName">Имя задания</param>
    /// <param name="stepName">Имя шага</param>
    /// <param name="result">Результат выполнения</param>
    /// <param name="message">Текст ошибки</param>
    public AfterStepRunArgs(string jobName, string stepName, RunResultTypes result, string? message) {
        JobName = jobName;
        StepName = stepName;
        Result = result;
        Message = message;
    }

    /// <summary>
    /// Имя задания
    /// </summary>
    public string JobName { get; }

    /// <summary>
    /// Имя шага
    /// </summary>
    public string StepName { get; }

    /// <summary>
    /// Результат выполнения
    /// </summary>
    public RunResultTypes Result { get; }

    /// <summary>
    /// Текст ошибки
    /// </summary>
    public string? Message { get; }
}
