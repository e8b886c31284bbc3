// Stand-in for the maker's package Ixtalor.ShellProvider: the operating system and its default shell.
namespace Ixtalor.ShellProvider.Helpers;

/// <summary>
/// Facts about the operating system the process runs on.
/// </summary>
public static class OperatingSystemHelper
{
    /// <summary>
    /// Gets the platform of the current operating system (<see cref="PlatformID.Unix"/> on Linux and macOS).
    /// </summary>
    public static PlatformID GetCurrentOS()
    {
        return Environment.OSVersion.Platform;
    }

    /// <summary>
    /// Gets the shell a script runs in when it names none: <c>cmd</c> on Windows, <c>bash</c> elsewhere.
    /// </summary>
    public static string GetDefaultShell()
    {
        return GetCurrentOS() == PlatformID.Win32NT ? "cmd" : "bash";
    }
}
