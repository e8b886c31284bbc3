using Ixtalor.YamlEngine.Helpers;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// YAML-спецификация
/// </summary>
public class YamlActions {
    private string _originalScript = string.Empty;

    /// <summary>
    /// Общие настройки
    /// </summary>
    public YamlSettings Settings { get; set; } = new();

    /// <summary>
    /// Общие переменные окружения
    /// </summary>
    public IDictionary<string, string> Env { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Задания
    /// </summary>
    public List<YamlJob> Jobs { get; set; } = new();

    /// <summary>
    /// Непрерывные задания
    /// </summary>
    public List<YamlContinuousJob> ContinuousJobs { get; set; } = new();

    /// <summary>
    /// Исходный текст спецификации
    /// </summary>
    public string OriginalScript => _originalScript;

    /// <summary>
    /// Запоминает исходный текст спецификации
    /// </summary>
    /// <param name="script">Текст спецификации</param>
    public void SetOriginalScript(string script) {
        _originalScript = script;
    }

    /// <summary>
    /// Подстановка шаблонов в settings и env
    /// </summary>
    /// <param name="variables">Переменные прохода</param>
    public void Render(IDictionary<string, object> variables) {
        Settings = Settings.Render(variables);
        Env = TemplateHelper.Render(Env, variables);
    }
}
