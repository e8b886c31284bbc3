namespace Agent.Common.Exceptions;

/// <summary>
/// Exception in scheduler.
/// </summary>
[Serializable]
public class SchedulerException : Exception
{
    /// <summary>
    /// Instantiate exemplar.
    /// </summary>
    public SchedulerException()
    {
        
    }

    /// <summary>
    /// Instantiate exemplar.
    /// </summary>
    /// <param name="message">Message.</param>
    public SchedulerException(string message)
        : base(message)
    {
        
    }
    
    /// <summary>
    ///     Initializes new exemplar of <see cref="SchedulerException"/>. Uses for deserialization.
    /// </summary>
    /// <param name="info">Serialization info.</param>
    /// <param name="context">Context.</param>
    protected SchedulerException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
    {
    }
}
