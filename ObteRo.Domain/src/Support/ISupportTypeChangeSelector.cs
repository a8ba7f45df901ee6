/*
 * Picks a support for a type change, given the scope component ids, and returns its id.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public interface ISupportTypeChangeSelector
{
    ElementIdValueObject PickSupportForTypeChange(IReadOnlyCollection<ElementIdValueObject> scopeComponentIds);
}
