using App.Metrics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Agent.Common.Metrics
{
    /// <summary>
    /// Registers the agent's metrics.
    /// </summary>
    public static class MetricsServiceCollectionExtensions
    {
        /// <summary>
        /// Builds the metrics root with the console reporter, its flush interval taken from
        /// <see cref="MetricsReporterOptions"/> over the configuration's <see cref="MetricsConfigurationOptions"/>,
        /// registers <see cref="IMetricsRoot"/> and reports at that interval while the host runs.
        /// </summary>
        /// <param name="services">Service collection.</param>
        /// <param name="context">Host builder context.</param>
        /// <returns>Service collection.</returns>
        public static IServiceCollection AddConsoleMetrics(this IServiceCollection services, HostBuilderContext context)
        {
            var options = context.Configuration.Get<MetricsConfigurationOptions>() ?? new MetricsConfigurationOptions();
            var reporterOptions = new MetricsReporterOptions(options);

            var metrics = AppMetrics.CreateDefaultBuilder()
                .Report.ToConsole(o => o.FlushInterval = reporterOptions.FlushInterval)
                .Build();

            services.AddSingleton(metrics);
            services.AddSingleton(reporterOptions);
            services.AddHostedService<MetricsReportingHostedService>();
            return services;
        }
    }

    /// <summary>
    /// Runs the metrics reporters at the configured flush interval.
    /// </summary>
    public class MetricsReportingHostedService : BackgroundService
    {
        private readonly IMetricsRoot _metrics;
        private readonly MetricsReporterOptions _options;

        /// <summary>
        /// ctor.
        /// </summary>
        /// <param name="metrics">Metrics root.</param>
        /// <param name="options">Reporter options.</param>
        public MetricsReportingHostedService(IMetricsRoot metrics, MetricsReporterOptions options)
        {
            _metrics = metrics;
            _options = options;
        }

        /// <inheritdoc />
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var timer = new PeriodicTimer(_options.FlushInterval);
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                await Task.WhenAll(_metrics.ReportRunner.RunAllAsync(stoppingToken));
            }
        }
    }
}
