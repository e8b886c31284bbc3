namespace Agent.Common.Configuration;

/// <summary>
///     Connection configuration.
/// </summary>
public class Connection
{
    /// <summary>
    ///     Connection timeout. Value in seconds.
    /// </summary>
    public int Timeout { get; set; } = AppConstants.Defaults.ConnectionTimeout;

    /// <summary>
    ///     Connection retry count.
    /// </summary>
    public int RetryCount { get; set; } = AppConstants.Defaults.ConnectionRetryCount;

    /// <summary>
    ///     Server timeout.
    /// </summary>
    public TimeSpan ServerTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    ///     Handshake timeout.
    /// </summary>
    public TimeSpan HandshakeTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    ///     Keep alive interval.
    /// </summary>
    public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(10);


}
