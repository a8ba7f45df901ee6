/*
 * Pairs a primary and a secondary intersection position for a stretch connector and throws
 * ArgumentNullException if either is null. As a record, two instances compare equal when both of
 * their points are equal.
 */
namespace ObteRo.Domain.StretchRouting;

using ObteRo.Domain.Instance;

public sealed record StretchConnectorIntersectionPointsValueObject
{
    public PositionValueObject PrimaryPoint { get; }

    public PositionValueObject SecondaryPoint { get; }

    public StretchConnectorIntersectionPointsValueObject(
        PositionValueObject primaryPoint,
        PositionValueObject secondaryPoint)
    {
        ArgumentNullException.ThrowIfNull(primaryPoint);
        ArgumentNullException.ThrowIfNull(secondaryPoint);

        this.PrimaryPoint = primaryPoint;
        this.SecondaryPoint = secondaryPoint;
    }
}
