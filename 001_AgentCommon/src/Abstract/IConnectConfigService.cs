namespace Agent.Common.Abstract;

/// <summary>
///     Gives the config file the agent was started with, reported on registration.
/// </summary>
public interface IConnectConfigService
{
    /// <summary>
    ///     Reads the config file.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task Load(CancellationToken cancellationToken);

    /// <summary>
    ///     Gets the config file's name.
    /// </summary>
    string GetName();

    /// <summary>
    ///     Gets the config file's text.
    /// </summary>
    string GetContent();
}
