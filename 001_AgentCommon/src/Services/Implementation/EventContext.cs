/*
 * Holds one optional handler that runs before a plugin run and can be assigned only once.
 */
namespace Agent.Common.Services.Implementation;

using System;
using System.Threading.Tasks;
using Agent.Common.Events;

/// <inheritdoc />
public class EventContext : IEventContext
{
    private Func<BeforeAgentPluginRunArgs, Task>? _onBeforePluginRun;

    /// <inheritdoc />
    public Func<BeforeAgentPluginRunArgs, Task>? OnBeforePluginRun
    {
        get => _onBeforePluginRun;
        set
        {
            // Once the handler is non-null, any later assignment, including null, throws.
            // Assigning null first keeps it open to assignment.
            if (_onBeforePluginRun != null)
            {
                throw new InvalidOperationException("Handler is already defined.");
            }

            _onBeforePluginRun = value;
        }
    }
}
