namespace Ixtalor.YamlEngine.Models.YamlEventArgs;

/// <summary>
/// Параметры события перед запуском шага
/// </summary>
public class BeforeStepRunArgs : EventArgs {
    /// <summary>
    /// ctor.
    /// </summary>
    /// <param name="jobName">Имя задания</param>
    /// <param name="stepName">Имя шага</param>
    public BeforeStepRunArgs(string jobName, string stepName) {
        JobName = jobName;
        StepName = stepName;
    }

    /// <summary>
    /// Имя задания
    /// </summary>
    public string JobName { get; }

    /// <summary>
    /// Имя шага
    /// </summary>
    public string StepName { get; }
}
