using Ixtalor.YamlEngine.Helpers;

namespace Ixtalor.YamlEngine.Models.Yaml.Abstract;

/// <summary>
/// Основа заданий обоих видов
/// </summary>
public abstract class Job {
    /// <summary>
    /// Имя задания
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Позиция задания в спецификации
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Настройки задания
    /// </summary>
    public YamlSettings Settings { get; set; } = new();

    /// <summary>
    /// Переменные окружения задания
    /// </summary>
    public IDictionary<string, string> Env { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Шаги задания
    /// </summary>
    public List<YamlStep> Steps { get; set; } = new();

    /// <summary>
    /// Значения, возвращаемые в результате
    /// </summary>
    public IDictionary<string, object> Store { get; set; } = new Dictionary<string, object>();

    /// <summary>
    /// Подстановка шаблонов в settings и env
    /// </summary>
    /// <param name="variables">Переменные прохода</param>
    public void Render(IDictionary<string, object> variables) {
        Settings = Settings.Render(variables);
        Env = TemplateHelper.Render(Env, variables);
    }

    /// <summary>
    /// Подстановка шаблонов в store после выполнения шагов
    /// </summary>
    /// <param name="variables">Переменные прохода</param>
    public virtual void Postrender(IDictionary<string, object> variables) {
        Store = TemplateHelper.Render(Store, variables);
    }
}
