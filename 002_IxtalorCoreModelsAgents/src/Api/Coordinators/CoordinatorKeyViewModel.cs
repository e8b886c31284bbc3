/*
 * Holds a single coordinator key string, which is empty by default.
 */
namespace Ixtalor.Core.Models.Agents.Api.Coordinators
{
    public class CoordinatorKeyViewModel
    {
        public string Key { get; set; } = string.Empty;
    }
}
