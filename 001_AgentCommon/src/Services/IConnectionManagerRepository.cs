namespace Agent.Common.Services;

/// <summary>
/// Менеджер подключений.
/// </summary>
public interface IConnectionManagerRepository
{
    /// <summary>
    /// Получает менеджер подключений для версии API сервера, запрошенной у сервера.
    /// </summary>
    /// <returns>Менеджер подключений.</returns>
    Task<ConnectionManager> Get();

    /// <summary>
    /// Получает менеджер подключений для указанной версии API сервера.
    /// </summary>
    /// <param name="version">Версия API сервера.</param>
    /// <returns>Менеджер подключений.</returns>
    ConnectionManager Get(Version version);
}
