/*
 * Groups a layout direction with a width and a height, rejecting null arguments; the only check
 * made here is for null, and any limits on the lengths come from LengthValueObject itself.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// バスダクト断面寸法のドメイン値オブジェクト。
/// 配置方向と断面寸法を内部単位(ft)で保持する。
/// </summary>
public sealed record BusductSectionDimensionValueObject
{
    public BusductLayoutDirectionValueObject LayoutDirection { get; }
    public LengthValueObject Width { get; }
    public LengthValueObject Height { get; }

    public BusductSectionDimensionValueObject(
        BusductLayoutDirectionValueObject layoutDirection,
        LengthValueObject width,
        LengthValueObject height)
    {
        ArgumentNullException.ThrowIfNull(layoutDirection);
        ArgumentNullException.ThrowIfNull(width);
        ArgumentNullException.ThrowIfNull(height);

        LayoutDirection = layoutDirection;
        Width = width;
        Height = height;
    }
}
