/*
 * Two ways to end a guideline: at a selected position or at a specified length.
 */
namespace ObteRo.Domain.Routing;

public enum GuidelineEndPointMode
{
    SelectedPosition,
    SpecifiedLength
}
