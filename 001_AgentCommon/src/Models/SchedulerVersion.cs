/*
 * Carries the scheduler's version string, which is empty until set.
 */
namespace Agent.Common.Models
{
    public class SchedulerVersion
    {
        public string Version { get; set; } = string.Empty;
    }
}
