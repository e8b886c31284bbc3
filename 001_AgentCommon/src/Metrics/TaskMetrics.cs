using App.Metrics;
using App.Metrics.Counter;
using App.Metrics.Timer;

namespace Agent.Common.Metrics
{
    /// <summary>
    /// The task metrics the agent records.
    /// </summary>
    public static class TaskMetrics
    {
        private static readonly CounterOptions _tasksReceived = new() { Name = "Tasks Received", MeasurementUnit = Unit.Items };
        private static readonly CounterOptions _tasksProcessed = new() { Name = "Tasks Processed", MeasurementUnit = Unit.Items };
        private static readonly CounterOptions _tasksFailed = new() { Name = "Tasks Failed", MeasurementUnit = Unit.Items };
        private static readonly TimerOptions _tasksPreprocessingTime = new()
        {
            Name = "Tasks Preprocessing Time",
            MeasurementUnit = Unit.Calls,
            DurationUnit = TimeUnit.Milliseconds,
            RateUnit = TimeUnit.Milliseconds
        };

        /// <summary>
        /// Counts a received task for the item.
        /// </summary>
        public static void IncrementTasksReceived(this IMetrics metrics, string item) =>
            metrics.Measure.Counter.Increment(_tasksReceived, item);

        /// <summary>
        /// Counts a processed task for the item.
        /// </summary>
        public static void IncrementTasksProcessed(this IMetrics metrics, string item) =>
            metrics.Measure.Counter.Increment(_tasksProcessed, item);

        /// <summary>
        /// Counts a failed task for the item.
        /// </summary>
        public static void IncrementTasksFailed(this IMetrics metrics, string item) =>
            metrics.Measure.Counter.Increment(_tasksFailed, item);

        /// <summary>
        /// Times the action.
        /// </summary>
        public static async Task MeasureTasksPreprocessingTimeAsync(this IMetrics metrics, Func<Task> action)
        {
            using (metrics.Measure.Timer.Time(_tasksPreprocessingTime))
            {
                await action();
            }
        }
    }
}
