// Stand-in for the package App.Metrics.Reporting.InfluxDB (not served by NuGet here): its reporter options.
namespace App.Metrics.Reporting.InfluxDB;

/// <summary>
/// Options of the InfluxDB metrics reporter.
/// </summary>
public class MetricsReportingInfluxDbOptions
{
    /// <summary>
    /// Interval between reports.
    /// </summary>
    public TimeSpan FlushInterval { get; set; }
}
