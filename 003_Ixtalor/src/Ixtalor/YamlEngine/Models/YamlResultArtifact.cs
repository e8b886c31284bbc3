namespace Ixtalor.YamlEngine.Models;

/// <summary>
/// Артефакт задания вместе с настройками его доставки
/// </summary>
public class YamlResultArtifact {
    /// <summary>
    /// Имя артефакта
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Данные артефакта
    /// </summary>
    public string? Data { get; set; }

    /// <summary>
    /// Файлы артефакта (в том числе zip-архив его paths)
    /// </summary>
    public IEnumerable<string> Files { get; set; } = Enumerable.Empty<string>();

    /// <summary>
    /// Куда доставить артефакт
    /// </summary>
    public YamlResultSendSettings SendTo { get; set; } = new();
}

/// <summary>
/// Настройки доставки артефакта
/// </summary>
public class YamlResultSendSettings {
    /// <summary>
    /// Доставка в RabbitMQ
    /// </summary>
    public YamlRabbitMqSettings? RabbitMq { get; set; }

    /// <summary>
    /// Доставка HTTP-запросом
    /// </summary>
    public YamlApiRequestSettings? ApiRequest { get; set; }
}

/// <summary>
/// Настройки доставки в RabbitMQ
/// </summary>
public class YamlRabbitMqSettings {
    /// <summary>
    /// Пакетная отправка
    /// </summary>
    public bool Batch { get; set; }

    /// <summary>
    /// Ключи маршрутизации
    /// </summary>
    public IEnumerable<string> RoutingKeys { get; set; } = Enumerable.Empty<string>();
}

/// <summary>
/// Настройки доставки HTTP-запросом (send-to.api)
/// </summary>
public class YamlApiRequestSettings {
    /// <summary>
    /// HTTP-метод
    /// </summary>
    public string Method { get; set; } = "POST";

    /// <summary>
    /// Адрес запроса
    /// </summary>
    public string Uri { get; set; } = string.Empty;

    /// <summary>
    /// Заголовки запроса
    /// </summary>
    public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Параметры строки запроса
    /// </summary>
    public IDictionary<string, string> QueryParams { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Тип содержимого
    /// </summary>
    public string MediaType { get; set; } = "application/json";
}
