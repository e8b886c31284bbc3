/*
 * A named task variable whose value is optional and defaults to null.
 */
namespace Ixtalor.Core.Models.Agents.Scheduler
{
    public class AgentTaskVariable
    {
        public string Name { get; set; }
        public object Value { get; set; }

        public AgentTaskVariable(string name, object value = null)
        {
            Name = name;
            Value = value;
        }
    }
}
