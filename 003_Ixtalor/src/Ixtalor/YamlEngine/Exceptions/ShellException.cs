namespace Ixtalor.YamlEngine.Exceptions;

/// <summary>
/// Ошибка выполнения команды оболочки (текст в стандартном потоке ошибок)
/// </summary>
public class ShellException : Exception {
    /// <summary>
    /// ctor.
    /// </summary>
    /// <param name="message">Текст стандартного потока ошибок</param>
    public ShellException(string message) : base(message) {
    }
}
