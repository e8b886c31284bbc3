namespace Agent.Common.Exceptions;

/// <summary>
///     Uses when it some data that agent gives to server is not provided.
/// </summary>
[Serializable]
public class DataIsNotProvidedException : Exception
{
    /// <summary>
    /// This is a composite format: propName fills {0}, so "ApiKey" gives "ApiKey is not provided.".
    /// The parameterless constructor does not use this text.
    /// </summary>
    private const string DefaultMessage = "{0} is not provided.";

    /// <summary>
    ///     Initializes new exemplar of <see cref="DataIsNotProvidedException"/>.
    /// </summary>
    public DataIsNotProvidedException()
    {

    }

    /// <summary>
    ///     Initializes new exemplar of <see cref="DataIsNotProvidedException"/>.
    /// </summary>
    /// <param name="propName">Property name.</param>
    public DataIsNotProvidedException(string propName)
        : base(string.Format(DefaultMessage, propName))
    {
    }

    /// <summary>
    ///     Initializes new exemplar of <see cref="DataIsNotProvidedException"/>. Uses for deserialization.
    /// </summary>
    /// <param name="info">Serialization info.</param>
    /// <param name="context">Context.</param>
    protected DataIsNotProvidedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
    {
    }
}
