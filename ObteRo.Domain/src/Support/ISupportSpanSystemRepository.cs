/*
 * Gets the support span system for a selected busduct by its id.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public interface ISupportSpanSystemRepository
{
    SupportSpanSystemValueObject GetSupportSpanSystem(ElementIdValueObject selectedBusductId);
}
