namespace Agent.Common.Services.Implementation;

using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Microsoft.Extensions.Options;

/// <summary>
/// Ключ авторизации агента из настроек (<see cref="Settings.ApiKey"/>).
/// </summary>
public class KeyAccessor : IKeyAccessor
{
    private readonly IOptions<Settings> _settings;

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="KeyAccessor"/>.
    /// </summary>
    /// <param name="settings">Настройки агента.</param>
    public KeyAccessor(IOptions<Settings> settings)
    {
        _settings = settings;
    }

    /// <inheritdoc/>
    public string Value => _settings.Value.ApiKey;
}
