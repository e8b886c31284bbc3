// Stand-in for the maker's package Ixtalor.Core.DbModelTracking.Models.v2: tracking information of an entity; the files use no member.
namespace Ixtalor.Core.DbModelTracking.Models.v2;

/// <summary>
/// Creation and modification information of an entity.
/// </summary>
public class TrackedEntityViewModel
{
}
