namespace Agent.Common.Exceptions;

/// <summary>
///     Uses when it is failed to connect to server.
/// </summary>
[Serializable]
public class ConnectionFailedException : Exception
{
    /// <summary>
    /// The details constructor appends " Details: ..." only when details is non-empty.
    /// </summary>
    private const string DefaultMessage = "Connection failed.";

    /// <summary>
    ///     Initializes new exemplar of <see cref="ConnectionFailedException"/>.
    /// </summary>
    public ConnectionFailedException()
        : base(DefaultMessage)
    {
    }
    /// <summary>
    ///     Initializes new exemplar of <see cref="ConnectionFailedException"/>.
    /// </summary>
    /// <param name="details">Details.</param>
    public ConnectionFailedException(string details)
        : base(DefaultMessage + (string.IsNullOrEmpty(details) ? string.Empty : $" Details: {details}"))
    {
    }

    /// <summary>
    ///     Initializes new exemplar of <see cref="ConnectionFailedException"/>. Uses for deserialization.
    /// </summary>
    /// <param name="info">Serialization info.</param>
    /// <param name="context">Context.</param>
    protected ConnectionFailedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
    {
    }
}
