// Stand-in for the maker's scheduler and stream data collector servers: the web application.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;

namespace Scheduler;

/// <summary>
/// Builds the stand-in: the version route, the scheduler hub and the stream data collector at one base URI,
/// and the routes that drive it under <c>stand-in/</c>.
/// </summary>
public static class SchedulerApp
{
    /// <summary>
    /// Builds the application listening on 127.0.0.1 at the configured port.
    /// </summary>
    /// <param name="args">Command-line arguments, e.g. <c>--Port 5080 --ApiKey key</c>.</param>
    /// <returns>The application, not started.</returns>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.Configure<SchedulerSettings>(builder.Configuration);
        var settings = builder.Configuration.Get<SchedulerSettings>() ?? new SchedulerSettings();

        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, settings.Port, listen =>
        {
            listen.Protocols = HttpProtocols.Http1AndHttp2;
            // gRPC needs HTTP/2 and SignalR HTTP/1.1: on one port only TLS (ALPN) lets the two be told apart.
            listen.UseHttps(CreateCertificate());
        }));

        builder.Services.AddSingleton<SchedulerState>();
        builder.Services.AddSingleton<TaskDispatcher>();
        builder.Services.AddSignalR().AddNewtonsoftJsonProtocol();
        builder.Services.AddGrpc();

        var app = builder.Build();
        app.MapGet("api/pl/scheduler/version", (IOptions<SchedulerSettings> options) => new { version = options.Value.ApiVersion });
        app.MapHub<SchedulerHub>("api/pl/hubs/scheduler");
        app.MapGrpcService<StreamDataCollector>();

        app.MapPost("stand-in/tasks", async (HttpRequest request, TaskDispatcher dispatcher, string? name,
            string? variables, string? parameters, string? storage) =>
        {
            using var reader = new StreamReader(request.Body);
            return new { id = await dispatcher.DoTask(await reader.ReadToEndAsync(), name, variables, parameters, storage) };
        });
        app.MapPost("stand-in/tasks/{id:guid}/cancel", async (Guid id, TaskDispatcher dispatcher) =>
        {
            await dispatcher.CancelTask(id);
            return new { id };
        });
        app.MapGet("stand-in/agents", (SchedulerState state) => state.Agents);
        app.MapGet("stand-in/results", (SchedulerState state) => state.Results);
        app.MapGet("stand-in/logs", (SchedulerState state) => state.Logs);
        app.MapGet("stand-in/stream-data", (SchedulerState state) => state.StreamData);
        return app;
    }

    /// <summary>
    /// Makes a self-signed certificate for 127.0.0.1 and localhost, valid for a day.
    /// </summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(1));
    }
}
