namespace Ixtalor.Core.Models.Agents.Scheduler
{
    /// <summary>
    /// Язык скрипта задачи.
    /// </summary>
    public enum AgentTaskScriptTypes
    {
        Yaml,
        Csharp,
        Homework
    }
}
