/*
 * Picks the start component of a drag stretch and returns its element id.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.StretchRouting;

public interface IObjectDragStretchV2StartComponentPicker
{
    ElementIdValueObject PickStartComponentId();
}
