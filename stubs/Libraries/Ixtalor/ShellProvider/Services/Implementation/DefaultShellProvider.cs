// Stand-in for the maker's package Ixtalor.ShellProvider: runs scripts in a shell.
using System.Diagnostics;
using Ixtalor.ShellProvider.Models;
using Microsoft.Extensions.Logging;
using SystemProcess = System.Diagnostics.Process;

namespace Ixtalor.ShellProvider.Services.Implementation;

/// <summary>
/// Starts the shell with the script (<c>shell -c script</c>, <c>cmd /c script</c>) and the given environment added
/// to the process's own. Logs each command and its output lines at Information, its error text at Error.
/// </summary>
public class DefaultShellProvider : IShellProvider
{
    private readonly ILogger<DefaultShellProvider> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="DefaultShellProvider"/> class.
    /// </summary>
    /// <param name="logger">Logger.</param>
    public DefaultShellProvider(ILogger<DefaultShellProvider> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ShellResult> Process(string shell, string script, IDictionary<string, string> env,
        CancellationToken cancellationToken = default)
    {
        var output = new List<string>();
        var errors = new List<string>();
        ThrowOnFailure(await Run(shell, script, env, output.Add, errors, cancellationToken), errors);
        return new ShellResult { Output = string.Join('\n', output), Error = string.Join('\n', errors) };
    }

    /// <inheritdoc />
    public async Task ProcessWithCallback(string shell, string script, IDictionary<string, string> env,
        Action<ShellResult> callback, CancellationToken cancellationToken = default)
    {
        var errors = new List<string>();
        var exitCode = await Run(shell, script, env, line => callback(new ShellResult { Output = line }), errors,
            cancellationToken);
        ThrowOnFailure(exitCode, errors);
    }

    private static void ThrowOnFailure(int exitCode, List<string> errors)
    {
        if (exitCode != 0)
        {
            throw new InvalidOperationException(errors.Count > 0
                ? string.Join('\n', errors)
                : $"Command exited with code {exitCode}.");
        }
    }

    private async Task<int> Run(string shell, string script, IDictionary<string, string> env, Action<string> onOutput,
        List<string> errors, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(shell)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        startInfo.ArgumentList.Add(Path.GetFileNameWithoutExtension(shell).Equals("cmd", StringComparison.OrdinalIgnoreCase)
            ? "/c"
            : "-c");
        startInfo.ArgumentList.Add(script);
        foreach (var (name, value) in env)
        {
            startInfo.Environment[name] = value;
        }

        _logger.LogInformation("Running command in {Shell}: {Script}", shell, script);
        cancellationToken.ThrowIfCancellationRequested();

        using var process = SystemProcess.Start(startInfo)!;
        try
        {
            await using (cancellationToken.Register(() => Kill(process)))
            {
                var errorTask = ReadLines(process.StandardError, line =>
                {
                    _logger.LogError("{Line}", line);
                    lock (errors)
                    {
                        errors.Add(line);
                    }
                });
                await ReadLines(process.StandardOutput, line =>
                {
                    _logger.LogInformation("{Line}", line);
                    onOutput(line);
                });
                await errorTask;
                await process.WaitForExitAsync(CancellationToken.None);
            }

            cancellationToken.ThrowIfCancellationRequested();
            _logger.LogInformation("Command exited with code {ExitCode}.", process.ExitCode);
            return process.ExitCode;
        }
        finally
        {
            // A callback that throws leaves the process running; it is not left behind.
            Kill(process);
        }
    }

    private static async Task ReadLines(StreamReader reader, Action<string> onLine)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            onLine(line);
        }
    }

    private static void Kill(SystemProcess process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // The process has already ended.
        }
    }
}
