namespace Agent.Common.Configuration;

/// <summary>
///     Connection configuration.
/// </summary>
public class Connection
{
    /// <summary>
    ///     Connection timeout. Value in seconds.
    /// </summary>
    public int Timeout { get; set; } = 30;

    /// <summary>
    ///     Connection retry count.
    /// </summary>
    public int RetryCount { get; set; } = 12;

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
