using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtalor.YamlEngine.Helpers;

/// <summary>
/// Подстановка шаблонов <c>${{ path.to.value }}</c>. Шаблон заменяется, только если весь путь найден в переменных
/// прохода, иначе остаётся как написан для следующего прохода. Строка, которая целиком является одним шаблоном,
/// становится самим значением; иначе в строку подставляется текст значения.
/// </summary>
public static class TemplateHelper {
    private static readonly Regex _templateRegex = new(@"\$\{\{\s*([^{}]+?)\s*\}\}", RegexOptions.Compiled);

    /// <summary>
    /// Подставляет шаблоны в значения словаря (вложенные словари и списки тоже)
    /// </summary>
    /// <param name="values">Словарь с шаблонами</param>
    /// <param name="variables">Переменные прохода</param>
    /// <returns>Новый словарь</returns>
    public static IDictionary<string, object> Render(IDictionary<string, object> values, IDictionary<string, object> variables) {
        return values.ToDictionary(x => x.Key, x => RenderValue(x.Value, variables)!);
    }

    /// <summary>
    /// Подставляет шаблоны в строковые значения словаря
    /// </summary>
    /// <param name="values">Словарь с шаблонами</param>
    /// <param name="variables">Переменные прохода</param>
    /// <returns>Новый словарь</returns>
    public static IDictionary<string, string> Render(IDictionary<string, string> values, IDictionary<string, object> variables) {
        return values.ToDictionary(x => x.Key, x => RenderText(x.Value, variables)!);
    }

    /// <summary>
    /// Подставляет шаблоны в строки списка
    /// </summary>
    /// <param name="values">Строки с шаблонами</param>
    /// <param name="variables">Переменные прохода</param>
    /// <returns>Новый список</returns>
    public static List<string> Render(IEnumerable<string> values, IDictionary<string, object> variables) {
        return values.Select(x => RenderText(x, variables)!).ToList();
    }

    /// <summary>
    /// Подставляет шаблоны в строку; найденное значение всегда приводится к тексту
    /// </summary>
    /// <param name="text">Строка с шаблонами</param>
    /// <param name="variables">Переменные прохода</param>
    /// <returns>Строка после подстановки</returns>
    public static string? RenderText(string? text, IDictionary<string, object> variables) {
        return text == null ? null : ToText(RenderString(text, variables));
    }

    private static object? RenderValue(object? value, IDictionary<string, object> variables) {
        return value switch {
            string text => RenderString(text, variables),
            IDictionary<string, object> map => Render(map, variables),
            IDictionary<object, object> map => map.ToDictionary(x => x.Key, x => RenderValue(x.Value, variables)!),
            IList<object> list => list.Select(x => RenderValue(x, variables)!).ToList(),
            _ => value
        };
    }

    private static object? RenderString(string text, IDictionary<string, object> variables) {
        Match match = _templateRegex.Match(text);
        if (match.Success && match.Length == text.Length) {
            return TryResolve(match.Groups[1].Value, variables, out object? value) ? value : text;
        }

        return _templateRegex.Replace(text, x => TryResolve(x.Groups[1].Value, variables, out object? value) ? ToText(value) : x.Value);
    }

    private static bool TryResolve(string path, IDictionary<string, object> variables, out object? value) {
        value = variables;
        foreach (string key in path.Split('.')) {
            if (value is IDictionary<string, object> typed && typed.TryGetValue(key, out object? next)) {
                value = next;
            }
            else if (value is IDictionary map && map.Contains(key)) {
                value = map[key];
            }
            else if (value is JObject json && json.TryGetValue(key, out JToken? token)) {
                value = token;
            }
            else {
                value = null;
                return false;
            }
        }

        if (value is JValue jsonValue) {
            value = jsonValue.Value;
        }

        return true;
    }

    private static string ToText(object? value) {
        return value switch {
            null => string.Empty,
            string text => text,
            bool flag => flag ? "true" : "false",
            JValue jsonValue => ToText(jsonValue.Value),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => JsonConvert.SerializeObject(value)
        };
    }
}
