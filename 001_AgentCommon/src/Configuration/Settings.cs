namespace Agent.Common.Configuration;

/// <summary>
///     Agent settings.
/// </summary>
public class Settings
{
    /// <summary>
    ///     Host.
    /// </summary>
    public string BaseUri { get; set; } = string.Empty;
        
    /// <summary>
    ///     Api key.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;
        
    /// <summary>
    ///     Path to file for squid agent cache DB.
    /// </summary>
    public string FileStorage { get; set; } = string.Empty;
        
    /// <summary>
    ///     Request timeout.
    /// </summary>
    public int Timeout { get; set; } = 100;

    /// <summary>
    ///     Plugins configuration.
    /// </summary>
    public Plugins Plugins { get; set; } = new Plugins();

    /// <summary>
    ///     Work configs configuration.
    /// </summary>
    public WorkConfigs WorkConfigs { get; set; } = new WorkConfigs();

    /// <summary>
    ///     Connection configurations.
    /// </summary>
    public Connection Connection { get; set; } = new Connection();

    /// <summary>
    ///     Agent configuration.
    /// </summary>
    public Agent Agent { get; set; } = new Agent();
        
    /// <summary>
    ///     Buffer configuration.
    /// </summary>
    public BufferOptions Buffer { get; set; } = new BufferOptions();

}
