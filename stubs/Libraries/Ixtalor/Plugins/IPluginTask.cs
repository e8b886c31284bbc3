// Stand-in for the maker's package Ixtalor.Plugins: the contract a plug-in assembly implements.
namespace Ixtalor.Plugins;

/// <summary>
/// A plug-in's task. A plug-in assembly holds one or more public non-abstract implementations; the loader creates
/// each from the plug-in's own service provider, so its constructor may take the services registered there.
/// </summary>
public interface IPluginTask
{
    /// <summary>
    /// Command a script's step names in <c>plugin:</c>.
    /// </summary>
    string Command { get; }

    /// <summary>
    /// Display name of the plug-in.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Runs the task once.
    /// </summary>
    /// <param name="parameters">Parameters (the step's <c>with</c> and <c>with-secured</c> values and system parameters).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The task's outputs.</returns>
    Task<IDictionary<string, object>> Run(IDictionary<string, object> parameters,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the task, calling <paramref name="callback"/> once for each result it produces; ends when the task is done.
    /// </summary>
    /// <param name="parameters">Parameters (the step's <c>with</c> and <c>with-secured</c> values and system parameters).</param>
    /// <param name="callback">Handles one result and returns the outputs of that handling.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task Run(IDictionary<string, object> parameters,
        Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback,
        CancellationToken cancellationToken = default);
}
