namespace Agent.Common.Exceptions;

/// <summary>
///     Uses when it is failed to register the agent on server.
/// </summary>
[Serializable]
public class RegistrationFailedException : Exception
{
    /// <summary>
    /// The details constructor adds the suffix only for a non-empty string, so an empty string
    /// gives just "Registration failed.".
    /// </summary>
    private const string DefaultMessage = "Registration failed.";

    /// <summary>
    ///     Initializes new exemplar of <see cref="RegistrationFailedException"/>.
    /// </summary>
    public RegistrationFailedException()
        : base(DefaultMessage)
    {
    }
    
    /// <summary>
    ///     Initializes new exemplar of <see cref="RegistrationFailedException"/>.
    /// </summary>
    /// <param name="details">Details.</param>
    public RegistrationFailedException(string details)
        : base(DefaultMessage + (string.IsNullOrEmpty(details) ? string.Empty : $" Details: {details}"))
    {
    }

    /// <summary>
    ///     Initializes new exemplar of <see cref="RegistrationFailedException"/>. Uses for deserialization.
    /// </summary>
    /// <param name="info">Serialization info.</param>
    /// <param name="context">Context.</param>
    protected RegistrationFailedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
    {
    }
}
