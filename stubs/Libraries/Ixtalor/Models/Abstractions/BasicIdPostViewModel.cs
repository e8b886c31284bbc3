// Stand-in for the maker's package Ixtalor.Models.Abstractions: a reference to an entity by its id.
namespace Ixtalor.Models.Abstractions;

/// <summary>
/// Reference to an entity by its identifier.
/// </summary>
public class BasicIdPostViewModel
{
    /// <summary>
    /// Identifier of the entity.
    /// </summary>
    public long Id { get; set; }
}
