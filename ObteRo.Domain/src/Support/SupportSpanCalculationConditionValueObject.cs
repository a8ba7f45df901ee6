/*
 * Holds the inputs of a support-span calculation: a system value and two sets of component element
 * ids, one for the support-span scope and one for the strength scope. The constructor rejects null
 * arguments and copies both collections into immutable arrays, so the condition does not change
 * when the caller's collections change.
 */
namespace ObteRo.Domain.Support;

using System.Collections.Immutable;
using ElementIdValueObject = ObteRo.Domain.Instance.ElementIdValueObject;

public sealed record SupportSpanCalculationConditionValueObject
{
    public SupportSpanSystemValueObject System { get; }
    public ImmutableArray<ElementIdValueObject> SupportSpanScopeComponentIds { get; }

    public ImmutableArray<ElementIdValueObject> StrengthScopeComponentIds { get; }

    public SupportSpanCalculationConditionValueObject(
        SupportSpanSystemValueObject system,
        IReadOnlyCollection<ElementIdValueObject> supportSpanScopeComponentIds,
        IReadOnlyCollection<ElementIdValueObject> strengthScopeComponentIds)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(supportSpanScopeComponentIds);
        ArgumentNullException.ThrowIfNull(strengthScopeComponentIds);

        System = system;
        SupportSpanScopeComponentIds = [.. supportSpanScopeComponentIds];
        StrengthScopeComponentIds = [.. strengthScopeComponentIds];
    }
}
