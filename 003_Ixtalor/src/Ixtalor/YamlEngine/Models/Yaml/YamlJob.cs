using Ixtalor.YamlEngine.Models.Yaml.Abstract;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Задание
/// </summary>
public class YamlJob : Job {
    /// <summary>
    /// Артефакты задания
    /// </summary>
    public List<YamlArtifact> Artifacts { get; set; } = new();

    /// <summary>
    /// Подстановка шаблонов в store и артефакты после выполнения шагов
    /// </summary>
    /// <param name="variables">Переменные прохода</param>
    public override void Postrender(IDictionary<string, object> variables) {
        base.Postrender(variables);
        foreach (YamlArtifact artifact in Artifacts) {
            artifact.Render(variables);
        }
    }
}
