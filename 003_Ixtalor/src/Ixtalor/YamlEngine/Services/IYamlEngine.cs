using Ixtalor.YamlEngine.Models.Yaml;

namespace Ixtalor.YamlEngine.Services;

/// <summary>
/// Разбор YAML-спецификаций
/// </summary>
public interface IYamlEngine {
    /// <summary>
    /// Парсинг YAML-спецификации
    /// </summary>
    /// <param name="script">YAML-спецификация</param>
    /// <returns>Объект YAML-спецификации</returns>
    YamlActions ParseScript(string script);
}
