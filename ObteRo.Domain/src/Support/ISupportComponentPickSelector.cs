/*
 * Picks a support for placement from the scope components; the result may be null.
 */
using ObteRo.Domain.SystemComponent;

namespace ObteRo.Domain.Support;

public interface ISupportComponentPickSelector
{
    SupportEntity? PickForPlacement(IReadOnlyList<SeismicSystemComponentEntity> scopeComponents);
}
