namespace Agent.Common.Services.Implementation;

using Agent.Common.Abstract;
using Agent.Common.Configuration;

/// <summary>
/// Файл конфигурации, с которым запущен агент (из рабочего каталога, как его читает программа).
/// </summary>
public class ConnectConfigService : IConnectConfigService
{
    private string _name = string.Empty;
    private string _content = string.Empty;

    /// <inheritdoc/>
    public async Task Load(CancellationToken cancellationToken)
    {
        // The later file wins when both exist, as in the program's configuration.
        foreach (var name in new[] { AppConstants.DefaultAppsettingsFile, AppConstants.AppsettingsFile })
        {
            var path = Path.Combine(Directory.GetCurrentDirectory(), name);
            if (File.Exists(path))
            {
                (_name, _content) = (name, await File.ReadAllTextAsync(path, cancellationToken));
            }
        }
    }

    /// <inheritdoc/>
    public string GetName() => _name;

    /// <inheritdoc/>
    public string GetContent() => _content;
}
