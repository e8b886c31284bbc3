namespace Ixtalor.YamlEngine.Helpers;

/// <summary>
/// Повторный запуск действия после ошибки
/// </summary>
public static class RetryHelper {
    private static readonly TimeSpan _retryDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Запускает действие; после ошибки сообщает о ней, ждёт несколько секунд и запускает снова.
    /// Завершается, когда действие выполнилось; отмену пробрасывает.
    /// </summary>
    /// <param name="action">Действие</param>
    /// <param name="onError">Обработчик ошибки</param>
    public static async Task Start(Func<Task> action, Action<Exception> onError) {
        while (true) {
            try {
                await action();
                return;
            }
            catch (OperationCanceledException) {
                throw;
            }
            catch (Exception ex) {
                onError(ex);
            }

            await Task.Delay(_retryDelay);
        }
    }
}
