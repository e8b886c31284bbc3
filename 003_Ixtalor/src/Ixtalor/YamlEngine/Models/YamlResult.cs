namespace Ixtalor.YamlEngine.Models;

/// <summary>
/// Результат процессинга yaml-спецификации
/// </summary>
public class YamlResult {
    /// <summary>
    /// Значения из store заданий и шагов
    /// </summary>
    public IDictionary<string, object> StoredValues { get; set; } = new Dictionary<string, object>();

    /// <summary>
    /// Артефакты заданий
    /// </summary>
    public IEnumerable<YamlResultArtifact> Artifacts { get; set; } = Enumerable.Empty<YamlResultArtifact>();
}
