/*
 * Gets a busduct section dimension for a component, taking the clicked point as well as the
 * component id.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public interface IBusductSectionDimensionSelector
{
    BusductSectionDimensionValueObject GetSectionDimension(
        ElementIdValueObject componentId,
        PositionValueObject clickedPoint);
}
