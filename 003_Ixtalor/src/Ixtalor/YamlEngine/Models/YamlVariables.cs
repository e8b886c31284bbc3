namespace Ixtalor.YamlEngine.Models;

/// <summary>
/// Переменные, доступные заданию или шагу
/// </summary>
/// <param name="Env">Переменные окружения оболочки</param>
/// <param name="Inputs">Переменные для подстановки в шаблоны</param>
/// <param name="System">Параметры, передаваемые плагинам</param>
public record YamlVariables(IDictionary<string, string> Env, IDictionary<string, object> Inputs,
    IReadOnlyDictionary<string, object> System);
