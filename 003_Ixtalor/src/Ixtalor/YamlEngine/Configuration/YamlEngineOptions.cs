using Ixtalor.Plugins.Configuration;

namespace Ixtalor.YamlEngine.Configuration;

/// <summary>
/// Настройки YamlEngine
/// </summary>
public class YamlEngineOptions {
    /// <summary>
    /// Папка, в которую складываются zip-архивы артефактов
    /// </summary>
    public string FileStorage { get; set; } = string.Empty;

    /// <summary>
    /// Настройки плагинов
    /// </summary>
    public PluginOptions Plugins { get; set; } = new();
}
