using Ixtalor.YamlEngine.Models.Yaml.Abstract;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Непрерывное задание: шаги выполняются на каждый результат шага инициализации
/// </summary>
public class YamlContinuousJob : Job {
    /// <summary>
    /// Шаг инициализации (долгоживущая команда run или плагин)
    /// </summary>
    public YamlStep? InitStep { get; set; }
}
