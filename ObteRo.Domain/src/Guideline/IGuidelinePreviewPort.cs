/*
 * Sets the guideline preview's size from a component id and its orientation from a connector
 * direction and plane normal; size and orientation each have their own reset.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Guideline;

public interface IGuidelinePreviewPort
{
    void SetPreviewDimensionsFromComponent(ElementIdValueObject componentId);

    void SetPreviewOrientation(DirectionValueObject connectorDirection, DirectionValueObject connectorPlaneNormal);

    void ResetPreviewDimensions();

    void ResetPreviewOrientation();
}
