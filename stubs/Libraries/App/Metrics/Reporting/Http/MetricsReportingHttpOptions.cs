// Stand-in for the package App.Metrics.Reporting.Http (not served by NuGet here): its reporter options.
namespace App.Metrics.Reporting.Http;

/// <summary>
/// Options of the HTTP metrics reporter.
/// </summary>
public class MetricsReportingHttpOptions
{
    /// <summary>
    /// Interval between reports.
    /// </summary>
    public TimeSpan FlushInterval { get; set; }
}
