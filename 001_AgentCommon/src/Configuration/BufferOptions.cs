namespace Agent.Common.Configuration;

/// <summary>
///     Buffer configuration.
/// </summary>
public class BufferOptions
{
    /// <summary>
    ///     Buffer storage path.
    /// </summary>
    public string BufferPath { get; set; }

    /// <summary>
    ///     Buffer total limit size.
    /// </summary>
    public long BufferTotalLimitSize { get; set; } = AppConstants.Defaults.BufferTotalLimitSize;

    /// <summary>
    ///     The time in seconds for flushing buffered data to the database.
    /// </summary>
    public TimeSpan FlushTime { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    ///     The maximum number of chunks in the memory.
    /// </summary>
    public int MaxChunksInMemory { get; set; } = 128;

    /// <summary>
    ///     Backlog memory limit.
    /// </summary>
    public long BacklogMemoryLimit { get; set; } = AppConstants.Defaults.BacklogMemoryLimit;
}
