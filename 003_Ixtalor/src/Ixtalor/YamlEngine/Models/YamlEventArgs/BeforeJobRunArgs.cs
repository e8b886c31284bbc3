namespace Ixtalor.YamlEngine.Models.YamlEventArgs;

/// <summary>
/// Параметры события перед запуском задания
/// </summary>
public class BeforeJobRunArgs : EventArgs {
    /// <summary>
    /// ctor.
    /// </summary>
    /// <param name="jobName">Имя задания</param>
    public BeforeJobRunArgs(string jobName) {
        JobName = jobName;
    }

    /// <summary>
    /// Имя задания
    /// </summary>
    public string JobName { get; }
}
