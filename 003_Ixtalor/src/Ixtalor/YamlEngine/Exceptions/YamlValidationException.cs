namespace Ixtalor.YamlEngine.Exceptions;

/// <summary>
/// Исключение валидации YAML-спецификации
/// </summary>
public class YamlValidationException : Exception {
    /// <summary>
    /// ctor.
    /// </summary>
    /// <param name="message">Описание ошибки</param>
    public YamlValidationException(string message) : base(message) {
    }
}
