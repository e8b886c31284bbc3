// Stand-in for the maker's package Ixtalor.ShellProvider: runs scripts in a shell.
using Ixtalor.ShellProvider.Models;

namespace Ixtalor.ShellProvider.Services;

/// <summary>
/// Runs a script in a shell (<c>shell -c script</c>, <c>cmd /c script</c> on Windows).
/// </summary>
public interface IShellProvider
{
    /// <summary>
    /// Runs the script and returns its standard output and standard error once it has ended.
    /// Throws with the standard error text (or the exit code when there is none) when the exit code is non-zero.
    /// </summary>
    /// <param name="shell">Shell to start, e.g. <c>bash</c>.</param>
    /// <param name="script">Script text.</param>
    /// <param name="env">Environment variables added to the process environment.</param>
    /// <param name="cancellationToken">Cancels the run and kills the process.</param>
    Task<ShellResult> Process(string shell, string script, IDictionary<string, string> env,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the script and calls <paramref name="callback"/> with each line of standard output as it comes;
    /// ends with the process. Throws as <see cref="Process"/> does when the exit code is non-zero.
    /// </summary>
    /// <param name="shell">Shell to start, e.g. <c>bash</c>.</param>
    /// <param name="script">Script text.</param>
    /// <param name="env">Environment variables added to the process environment.</param>
    /// <param name="callback">Called with one output line in <see cref="ShellResult.Output"/>.</param>
    /// <param name="cancellationToken">Cancels the run and kills the process.</param>
    Task ProcessWithCallback(string shell, string script, IDictionary<string, string> env,
        Action<ShellResult> callback, CancellationToken cancellationToken = default);
}
