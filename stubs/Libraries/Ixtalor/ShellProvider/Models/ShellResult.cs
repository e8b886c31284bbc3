// Stand-in for the maker's package Ixtalor.ShellProvider: the result of a shell command.
namespace Ixtalor.ShellProvider.Models;

/// <summary>
/// Text a shell command wrote.
/// </summary>
public class ShellResult
{
    /// <summary>
    /// Standard output: its lines joined with '\n', without a trailing line break
    /// (one line when passed to a callback).
    /// </summary>
    public string Output { get; set; } = string.Empty;

    /// <summary>
    /// Standard error: its lines joined with '\n'; empty when the command wrote none.
    /// </summary>
    public string Error { get; set; } = string.Empty;
}
