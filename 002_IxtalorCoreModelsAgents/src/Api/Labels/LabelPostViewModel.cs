/*
 * Input for a label. It carries only the label's name, which is empty by default.
 */
namespace Ixtalor.Core.Models.Agents.Api.Labels
{
    public class LabelPostViewModel
    {
        public string Name { get; set; } = string.Empty;
    }
}
