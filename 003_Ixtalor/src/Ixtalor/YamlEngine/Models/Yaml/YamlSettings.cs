using Ixtalor.YamlEngine.Helpers;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Раздел settings спецификации, задания или шага
/// </summary>
public class YamlSettings {
    /// <summary>
    /// Оболочка, в которой выполняются команды run
    /// </summary>
    public string? Shell { get; set; }

    /// <summary>
    /// Подстановка шаблонов
    /// </summary>
    /// <param name="variables">Переменные прохода</param>
    /// <returns>Новые настройки</returns>
    public YamlSettings Render(IDictionary<string, object> variables) {
        return new YamlSettings { Shell = TemplateHelper.RenderText(Shell, variables) };
    }
}
