namespace Ixtalor.YamlEngine.Models.YamlEventArgs;

/// <summary>
/// Параметры события перед запуском плагина
/// </summary>
public class BeforePluginRunArgs : EventArgs {
    /// <summary>
    /// ctor.
    /// </summary>
    /// <param name="pluginCommand">Команда запускаемого плагина</param>
    public BeforePluginRunArgs(string pluginCommand) {
        PluginCommand = pluginCommand;
    }

    /// <summary>
    /// Команда запускаемого плагина
    /// </summary>
    public string PluginCommand { get; }
}
