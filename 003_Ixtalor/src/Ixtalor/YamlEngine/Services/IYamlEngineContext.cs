using Ixtalor.YamlEngine.Models;
using Ixtalor.YamlEngine.Models.YamlEventArgs;

namespace Ixtalor.YamlEngine.Services;

/// <summary>
/// Контекст YamlEngine, в котором выполняются yaml-спецификации
/// </summary>
public interface IYamlEngineContext {
    /// <summary>
    /// Регистрация метода перехвата запуска плагина
    /// </summary>
    /// <param name="handler">Метод, вызываемый перед запуском плагина</param>
    void OnBeforePluginRun(Func<BeforePluginRunArgs, Task> handler);

    /// <summary>
    /// Процессинг yaml-спецификации
    /// </summary>
    /// <param name="script">Yaml-спецификациия</param>
    /// <param name="variables">Входные переменные</param>
    /// <param name="systemParams">Параметры, доступные в плагинах</param>
    /// <param name="cancellationToken">Токен отмены запроса</param>
    /// <returns>Сохранённые значения и артефакты</returns>
    Task<YamlResult> Process(string script, IDictionary<string, object> variables,
        IReadOnlyDictionary<string, object> systemParams, CancellationToken cancellationToken = default);

    /// <summary>
    /// Непрерывный процессинг yaml-спецификации с continuous-jobs, с перезапуском после ошибки
    /// </summary>
    /// <param name="script">Yaml-спецификациия</param>
    /// <param name="variables">Входные переменные</param>
    /// <param name="systemParams">Параметры, доступные в плагинах</param>
    /// <param name="cancellationToken">Токен отмены запроса</param>
    Task ProcessContinuously(string script, IDictionary<string, object> variables,
        IReadOnlyDictionary<string, object> systemParams, CancellationToken cancellationToken = default);
}
