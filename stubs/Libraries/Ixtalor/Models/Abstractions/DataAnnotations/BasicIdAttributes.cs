// Stand-in for the maker's package Ixtalor.Models.Abstractions: validation attributes for BasicIdPostViewModel.
using System.ComponentModel.DataAnnotations;

namespace Ixtalor.Models.Abstractions.DataAnnotations;

/// <summary>
/// The reference must be given: invalid when the value is null.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public class BasicIdRequiredAttribute : ValidationAttribute
{
    /// <inheritdoc />
    public override bool IsValid(object? value) => value != null;
}

/// <summary>
/// The reference's <see cref="BasicIdPostViewModel.Id"/> must lie between the bounds, both included.
/// A null reference is left to <see cref="BasicIdRequiredAttribute"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public class BasicIdRangeAttribute : ValidationAttribute
{
    /// <summary>
    /// Creates the rule for the given bounds.
    /// </summary>
    public BasicIdRangeAttribute(long minimum, long maximum)
    {
        Minimum = minimum;
        Maximum = maximum;
    }

    /// <summary>
    /// Lowest allowed identifier.
    /// </summary>
    public long Minimum { get; }

    /// <summary>
    /// Highest allowed identifier.
    /// </summary>
    public long Maximum { get; }

    /// <inheritdoc />
    public override bool IsValid(object? value) =>
        value is not BasicIdPostViewModel model || (model.Id >= Minimum && model.Id <= Maximum);
}
