namespace Agent.Common.Helpers;

/// <summary>
///     Async helper.
/// </summary>
public static class AsyncHelper
{
    /// <summary>
    /// Tasks start on the default thread-pool scheduler, so continuations do not try to resume on a
    /// captured context that the blocked caller holds.
    /// </summary>
    private static readonly TaskFactory _taskFactory = new(
        CancellationToken.None,
        TaskCreationOptions.None,
        TaskContinuationOptions.None,
        TaskScheduler.Default);
    
    /// <summary>
    ///     Runs an async task synchronously.
    /// </summary>
    /// <param name="task">Task</param>
    public static void RunSync(Func<Task> task) =>
        _taskFactory.StartNew(task).Unwrap().GetAwaiter().GetResult();
    
    /// <summary>
    ///     Runs an async task synchronously.
    /// </summary>
    /// <param name="task">Task</param>
    /// <typeparam name="TResult">Result type</typeparam>
    /// <returns>Result</returns>
    public static TResult RunSync<TResult>(Func<Task<TResult>> task) =>
        _taskFactory.StartNew(task).Unwrap().GetAwaiter().GetResult();
}
