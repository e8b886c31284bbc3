using Ixtalor.YamlEngine.Helpers;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Артефакт задания
/// </summary>
public class YamlArtifact {
    /// <summary>
    /// Имя артефакта
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Данные артефакта
    /// </summary>
    public string? Data { get; set; }

    /// <summary>
    /// Файлы артефакта
    /// </summary>
    public List<string> Files { get; set; } = new();

    /// <summary>
    /// Папки, файлы которых упаковываются в zip-архив
    /// </summary>
    public List<string> Paths { get; set; } = new();

    /// <summary>
    /// Куда доставить артефакт
    /// </summary>
    public YamlArtifactSendTo SendTo { get; set; } = new();

    /// <summary>
    /// Подстановка шаблонов
    /// </summary>
    /// <param name="variables">Переменные прохода</param>
    public void Render(IDictionary<string, object> variables) {
        Name = TemplateHelper.RenderText(Name, variables);
        Data = TemplateHelper.RenderText(Data, variables);
        Files = TemplateHelper.Render(Files, variables);
        Paths = TemplateHelper.Render(Paths, variables);
        SendTo.Render(variables);
    }
}

/// <summary>
/// Раздел send-to артефакта
/// </summary>
public class YamlArtifactSendTo {
    /// <summary>
    /// Доставка через систему (RabbitMQ)
    /// </summary>
    public YamlArtifactSystemTarget? System { get; set; }

    /// <summary>
    /// Доставка HTTP-запросом
    /// </summary>
    public YamlApiRequestSettings? Api { get; set; }

    /// <summary>
    /// Подстановка шаблонов
    /// </summary>
    /// <param name="variables">Переменные прохода</param>
    public void Render(IDictionary<string, object> variables) {
        if (System != null) {
            System.Keys = TemplateHelper.Render(System.Keys, variables);
        }

        if (Api != null) {
            Api.Uri = TemplateHelper.RenderText(Api.Uri, variables)!;
            Api.Headers = TemplateHelper.Render(Api.Headers, variables);
            Api.QueryParams = TemplateHelper.Render(Api.QueryParams, variables);
        }
    }
}

/// <summary>
/// Раздел send-to.system артефакта
/// </summary>
public class YamlArtifactSystemTarget {
    /// <summary>
    /// Ключи маршрутизации
    /// </summary>
    public List<string> Keys { get; set; } = new();
}
