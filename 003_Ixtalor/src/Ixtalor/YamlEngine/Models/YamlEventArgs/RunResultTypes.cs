namespace Ixtalor.YamlEngine.Models.YamlEventArgs;

/// <summary>
/// Результат выполнения задания или шага
/// </summary>
public enum RunResultTypes {
    /// <summary>
    /// Успешно
    /// </summary>
    Success,

    /// <summary>
    /// С ошибкой
    /// </summary>
    Fail
}
