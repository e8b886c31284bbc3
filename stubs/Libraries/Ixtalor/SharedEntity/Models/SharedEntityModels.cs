// Stand-in for the maker's package Ixtalor.SharedEntity.Models: base types of shared entities; the files use no member.
namespace Ixtalor.SharedEntity.Models;

/// <summary>
/// Base of the payloads that create or update a shared entity.
/// </summary>
public class SharedEntityPostViewModel
{
}

/// <summary>
/// Base of the views of a shared entity.
/// </summary>
public class SharedEntityViewModel
{
}
