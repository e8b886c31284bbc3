using System.IO;
using System.Reflection;

namespace Agent.Common.Configuration;

/// <summary>
///     App constants.
/// </summary>
public static class AppConstants
{
    /// <summary>
    ///     Agent version.
    /// </summary>
    public static readonly string AgentVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

    /// <summary>
    ///     Enviromnent env.
    /// </summary>
    public const string EnvironmentEnv = "ASPNETCORE_ENVIRONMENT";

    /// <summary>
    ///     Default file name (appsettings-like) that stores config.
    /// </summary>
    public const string DefaultAppsettingsFile = "monitoring-agent.conf";

    /// <summary>
    ///     File name (appsettings-like) that stores config.
    /// </summary>
    public const string AppsettingsFile = "ixtalor-agent.conf";

    /// <summary>
    ///     Windows specific file name (appsettings-like) that stores additional config.
    /// </summary>
    public const string AppsettingsWindowsFile = "appsettings.Windows.ini";

    /// <summary>
    ///     Linux specific file name (appsettings-like) that stores additional config.
    /// </summary>
    public const string AppsettingsLinuxFile = "appsettings.Linux.ini";

    /// <summary>
    ///     Logigng.
    /// </summary>
    public static class Logging
    {
        /// <summary>
        ///     Task event id.
        /// </summary>
        public const string TaskEventId = "TaskEventId";
    }

    /// <summary>
    ///     Exit codes
    /// </summary>
    public static class ExitCodes
    {
        /// <summary>
        ///     Success.
        /// </summary>
        public const int SUCCESS = 0;

        /// <summary>
        ///     General Error.
        /// </summary>
        public const int GENERAL_ERROR = 1;
    }

    /// <summary>
    ///     Scheduler.
    /// </summary>
    public static class Scheduler
    {
        /// <summary>
        ///     Scheduler hub route.
        /// </summary>
        public const string HubRoute = "api/pl/hubs/scheduler";

        /// <summary>
        ///     Do task.
        /// </summary>
        public const string DoTask = nameof(DoTask);

        /// <summary>
        ///     Cancel task.
        /// </summary>
        public const string CancelTask = nameof(CancelTask);

        /// <summary>
        ///     Handle task result.
        /// </summary>
        public const string HandleTaskResult = nameof(HandleTaskResult);

        /// <summary>
        ///     Register.
        /// </summary>
        public const string Register = nameof(Register);

        /// <summary>
        ///     Receive logs.
        /// </summary>
        public const string ReceiveLogs = nameof(ReceiveLogs);

        /// <summary>
        ///     Load plugin.
        /// </summary>
        public const string LoadPlugin = nameof(LoadPlugin);
    }

    /// <summary>
    ///     Default config values.
    /// </summary>
    public static class Defaults
    {
        /// <summary>
        ///     Default count of slots.
        /// </summary>
        public const int AgentSlotsCount = 2;

        /// <summary>
        ///     Connection timeout.
        /// </summary>
        public const int ConnectionTimeout = 30;

        /// <summary>
        ///     Connection retry count.
        /// </summary>
        public const int ConnectionRetryCount = 12;

        /// <summary>
        ///     Dynamic libs default path.
        /// </summary>
        public static readonly string DllPluginsPath = Path.Combine(Directory.GetCurrentDirectory(), "plugins");
        
        /// <summary>Defaults for Linux Platform.</summary>
        public static class Linux
        {
            /// <summary>Default path where store custom plugins for AGENT dll.</summary>
            public const string LinuxDllPluginsPath = "/var/lib/ixtalor-agent/plugins/csharp";
        }
        
        /// <summary> defaults for Windows platform.</summary>
        public static class Win
        {
            /// <summary> Default path where store custom plugins for AGENT dll.</summary>
            public const string WinDllPluginsPath = @"C:\ProgramData\IxtalorAgent\plugins\csharp";
        }

        /// <summary>Default buffer total limit size.</summary>
        /// <remarks>128 Megabytes.</remarks>
        public static readonly int BufferTotalLimitSize = 134217728;

        /// <summary>Default buffer backlog memory limit.</summary>
        /// <remarks>5 Megabytes.</remarks>
        public static readonly int BacklogMemoryLimit = 5242880;
    }
}
