using Force.DeepCloner;
using Ixtalor.YamlEngine.Helpers;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Шаг задания
/// </summary>
public class YamlStep {
    /// <summary>
    /// Шаг, как он записан в спецификации: каждый проход подставляет шаблоны в его значения, поэтому шаг,
    /// выполняемый повторно (в непрерывном задании), каждый раз начинает с шаблонов
    /// </summary>
    private YamlStep? _template;

    /// <summary>
    /// Имя шага
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Команда оболочки
    /// </summary>
    public string? Run { get; set; }

    /// <summary>
    /// Команда плагина
    /// </summary>
    public string? Plugin { get; set; }

    /// <summary>
    /// Настройки шага
    /// </summary>
    public YamlSettings Settings { get; set; } = new();

    /// <summary>
    /// Переменные окружения шага
    /// </summary>
    public IDictionary<string, string> Env { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Параметры плагина
    /// </summary>
    public IDictionary<string, object> With { get; set; } = new Dictionary<string, object>();

    /// <summary>
    /// Параметры плагина, не выводимые в лог
    /// </summary>
    public IDictionary<string, object> WithSecured { get; set; } = new Dictionary<string, object>();

    /// <summary>
    /// Выходные значения шага
    /// </summary>
    public IDictionary<string, object> Outputs { get; set; } = new Dictionary<string, object>();

    /// <summary>
    /// Значения, возвращаемые в результате
    /// </summary>
    public IDictionary<string, object> Store { get; set; } = new Dictionary<string, object>();

    private YamlStep Template => _template ??= this.ShallowClone();

    /// <summary>
    /// Подстановка шаблонов в settings и env
    /// </summary>
    /// <param name="variables">Переменные прохода</param>
    public void Prerender(IDictionary<string, object> variables) {
        Settings = Template.Settings.Render(variables);
        Env = TemplateHelper.Render(Template.Env, variables);
    }

    /// <summary>
    /// Подстановка шаблонов в run, with и with-secured
    /// </summary>
    /// <param name="variables">Переменные прохода</param>
    public void Render(IDictionary<string, object> variables) {
        Run = TemplateHelper.RenderText(Template.Run, variables);
        With = TemplateHelper.Render(Template.With, variables);
        WithSecured = TemplateHelper.Render(Template.WithSecured, variables);
    }

    /// <summary>
    /// Подстановка шаблонов в outputs и store после выполнения
    /// </summary>
    /// <param name="variables">Переменные прохода</param>
    public void Postrender(IDictionary<string, object> variables) {
        Outputs = TemplateHelper.Render(Template.Outputs, variables);
        Store = TemplateHelper.Render(Template.Store, variables);
    }
}
