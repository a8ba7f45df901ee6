/*
 * Picks one position from previewed offset candidates, given the start point.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Routing;

public interface IRoutePreviewSelector
{
    PositionValueObject SelectFromPreview(PositionValueObject startPoint, OffsetCandidatesValueObject candidates);
}
