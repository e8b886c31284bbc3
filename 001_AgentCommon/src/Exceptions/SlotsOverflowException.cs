namespace Agent.Common.Exceptions;

/// <summary>
///     Uses when there is no more free slots for tasks.
/// </summary>
[Serializable]
public class SlotsOverflowException : Exception
{
    /// <summary>
    /// This type has only the fixed message and no constructor that adds details.
    /// </summary>
    private const string DefaultMessage = "Slots overflowed.";

    /// <summary>
    ///     Initializes new exemplar of <see cref="SlotsOverflowException"/>.
    /// </summary>
    public SlotsOverflowException()
        : base(DefaultMessage)
    {
    }

    /// <summary>
    ///     Initializes new exemplar of <see cref="SlotsOverflowException"/>. Uses for deserialization.
    /// </summary>
    /// <param name="info">Serialization info.</param>
    /// <param name="context">Context.</param>
    protected SlotsOverflowException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
    {
    }
}
