/*
 * Wraps the bounding box of a floor, ceiling or roof element and answers overlap and vertical-gap
 * questions against it. IntersectsAny calls each ceiling's Intersects, which passes the test on to
 * the stored box. CalculateVerticalSteelLengthTo measures downward from the bottom of the box to a
 * support point.
 */
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Ceiling;

/// <summary>
/// 天井検知用ドメインオブジェクト。
/// Floor / Ceiling / Roof の BoundingBox を保持する。
/// </summary>
public sealed record CeilingValueObject
{
    /// <summary>
    /// Each read builds a new three-element list, so callers cannot change a shared instance.
    /// </summary>
    public static IReadOnlyList<CeilingCandidateElementKind> CandidateKinds =>
        [
            CeilingCandidateElementKind.Floor,
            CeilingCandidateElementKind.Ceiling,
            CeilingCandidateElementKind.Roof
        ];

    public AxisAlignedBoundingBoxValueObject BoundingBox { get; }

    public CeilingValueObject(AxisAlignedBoundingBoxValueObject boundingBox)
    {
        ArgumentNullException.ThrowIfNull(boundingBox);
        BoundingBox = boundingBox;
    }

    /// <summary>
    /// 判定対象BoundingBoxとのIntersectsを判定する。
    /// </summary>
    public bool Intersects(AxisAlignedBoundingBoxValueObject other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return BoundingBox.Intersects(other);
    }

    /// <summary>
    /// 天井下端と指定支持点のZ差分から、鉄骨下地の立ち上がり寸法を計算する。
    /// </summary>
    public double? CalculateVerticalSteelLengthTo(PositionValueObject supportPosition)
    {
        ArgumentNullException.ThrowIfNull(supportPosition);

        // For example, a box bottom at Z 10.0 and a support at Z 8.5 give 1.5; a support at or
        // above the bottom, or less than 1e-6 below it, gives null.
        var length = BoundingBox.Min.Z - supportPosition.Z;
        return length > 1e-6
            ? length
            : null;
    }

    /// <summary>
    /// 保存済み天井ValueObjectを探索し、指定BoundingBoxと重なる場合にtrueを返す。
    /// </summary>
    public static bool IntersectsAny(
        AxisAlignedBoundingBoxValueObject componentBox,
        IReadOnlyList<CeilingValueObject> ceilings)
    {
        ArgumentNullException.ThrowIfNull(componentBox);
        ArgumentNullException.ThrowIfNull(ceilings);

        // Any stops at the first overlapping ceiling, and an empty list gives false.
        return ceilings.Any(x => x.Intersects(componentBox));
    }
}
