/*
 * Bundles a support element's id with its shape and its axis-aligned bounding box, rejecting null
 * for each of the three.
 */
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public sealed record class SupportSpanSupportValueObject
{
    public ElementIdValueObject ElementId { get; }

    public SupportShapeValueObject SupportShape { get; }

    /// <summary>
    /// SupportType is read from SupportShape rather than stored, so it always matches the shape.
    /// </summary>
    public SupportSpanSupportTypeEnum SupportType => SupportShape.SupportType;

    public AxisAlignedBoundingBoxValueObject BoundingBox { get; }

    public SupportSpanSupportValueObject(
        ElementIdValueObject elementId,
        SupportShapeValueObject supportShape,
        AxisAlignedBoundingBoxValueObject boundingBox)
    {
        ArgumentNullException.ThrowIfNull(elementId);
        ArgumentNullException.ThrowIfNull(supportShape);
        ArgumentNullException.ThrowIfNull(boundingBox);

        ElementId = elementId;
        SupportShape = supportShape;
        BoundingBox = boundingBox;
    }
}
