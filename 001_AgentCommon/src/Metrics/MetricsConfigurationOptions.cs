/*
 * Holds the metrics settings for system metrics and for the InfluxDB and HTTP reporters, and
 * derives one shared flush interval from the two reporter settings.
 */
using App.Metrics;
using App.Metrics.Reporting.Http;
using App.Metrics.Reporting.InfluxDB;

namespace Agent.Common.Metrics
{
    public class MetricsConfigurationOptions
    {
        public bool AddSystemMetrics { get; set; }

        public MetricsReportingInfluxDbOptions ReportingInfluxDb { get; set; } = new MetricsReportingInfluxDbOptions();

        public MetricsReportingHttpOptions ReportingOverHttp { get; set; } = new MetricsReportingHttpOptions();
    }

    public class MetricsReporterOptions
    {
        public TimeSpan FlushInterval { get; set; }

        public MetricsReporterOptions(MetricsConfigurationOptions options)
        {
            // A non-positive interval counts as unset, and the smaller positive one wins: InfluxDB
            // 10s and HTTP 5s gives 5s, and InfluxDB 0 and HTTP 20s gives 20s.
            if (options.ReportingInfluxDb.FlushInterval <= TimeSpan.Zero)
                FlushInterval = options.ReportingOverHttp.FlushInterval;
            else
            {
                if (options.ReportingOverHttp.FlushInterval <= TimeSpan.Zero)
                    FlushInterval = options.ReportingInfluxDb.FlushInterval;
                else
                    FlushInterval = options.ReportingInfluxDb.FlushInterval.CompareTo(options.ReportingOverHttp.FlushInterval) < 0 ?
                        options.ReportingInfluxDb.FlushInterval : options.ReportingOverHttp.FlushInterval;
            }

            // Reached when both reporters leave the interval unset, so the App.Metrics default
            // applies.
            if (FlushInterval <= TimeSpan.Zero)
                FlushInterval = AppMetricsConstants.Reporting.DefaultFlushInterval;
        }
    }
}
