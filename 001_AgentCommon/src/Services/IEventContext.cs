using Agent.Common.Events;

namespace Agent.Common.Services;

/// <summary>
///     Agent event handlers.
/// </summary>
public interface IEventContext
{
    /// <summary>
    ///     Handler run before a plugin runs; it can be set once.
    /// </summary>
    Func<BeforeAgentPluginRunArgs, Task>? OnBeforePluginRun { get; set; }
}
