/*
 * Models a ceiling-mounted seismic support with fixed counts of two vertical members and one
 * horizontal member, whose horizontal length is set only when DetermineOperationLengths receives
 * the busduct layout direction and size.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public sealed class SeismicCeilingSupportEntity : SupportEntity
{
    public const int FixedVerticalMemberCount = 2;
    public const int FixedHorizontalMemberCount = 1;

    /// <summary>
    /// Holds its default until DetermineOperationLengths runs, and the private setter makes that
    /// method the only writer here.
    /// </summary>
    public LengthValueObject HorizontalMemberLength { get; private set; }
    public int VerticalMemberCount { get; } = FixedVerticalMemberCount;
    public int HorizontalMemberCount { get; } = FixedHorizontalMemberCount;

    public SeismicCeilingSupportEntity(ElementIdValueObject id, PositionValueObject position, RgbColorValueObject color)
        : base(id, position, color)
    {
    }

    private SeismicCeilingSupportEntity(ElementIdValueObject componentId, PositionValueObject placementPoint)
        : base(componentId, placementPoint)
    {
    }

    /// <summary>
    /// Rejects null arguments before construction, and is the only way to reach the private
    /// constructor that takes no color.
    /// </summary>
    public static SeismicCeilingSupportEntity CreateForPlacement(
        ElementIdValueObject componentId,
        PositionValueObject placementPoint)
    {
        ArgumentNullException.ThrowIfNull(componentId);
        ArgumentNullException.ThrowIfNull(placementPoint);

        return new SeismicCeilingSupportEntity(componentId, placementPoint);
    }

    public override void DetermineOperationLengths(
        BusductLayoutDirectionValueObject layoutDirection,
        LengthValueObject busductWidth,
        LengthValueObject busductHeight)
    {
        // All three checks run before the assignment, so a null argument leaves the earlier length
        // unchanged.
        ArgumentNullException.ThrowIfNull(layoutDirection);
        ArgumentNullException.ThrowIfNull(busductWidth);
        ArgumentNullException.ThrowIfNull(busductHeight);

        HorizontalMemberLength = CalculateHorizontalMemberLength(layoutDirection, busductWidth, busductHeight);
    }
}
