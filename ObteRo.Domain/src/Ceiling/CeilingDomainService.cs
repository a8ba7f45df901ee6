/*
 * Picks the ceiling with the lowest bottom among those whose bounding box contains the support
 * point in plan. A ceiling must also report a vertical steel length to the point to be a
 * candidate.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Ceiling;

/// <summary>
/// 支持点の上方にある天井を探索するドメインサービス
/// </summary>
public sealed class CeilingDomainService
{
    /// <summary>
    /// 平面視で支持点を含み、下端が支持点より上にある天井のうち、下端が最も低い天井を返す。
    /// 該当する天井がない場合は null を返す。
    /// </summary>
    /// <param name="ceilings">探索対象の天井リスト</param>
    /// <param name="supportPosition">支持点の位置</param>
    public CeilingValueObject? FindNearestAbove(
        IReadOnlyList<CeilingValueObject> ceilings,
        PositionValueObject supportPosition)
    {
        ArgumentNullException.ThrowIfNull(ceilings);
        ArgumentNullException.ThrowIfNull(supportPosition);

        CeilingValueObject? nearest = null;
        foreach (var ceiling in ceilings)
        {
            var box = ceiling.BoundingBox;
            // Plan containment uses closed bounds, so a point exactly on a box edge still counts.
            if (supportPosition.X < box.Min.X || supportPosition.X > box.Max.X
                || supportPosition.Y < box.Min.Y || supportPosition.Y > box.Max.Y)
            {
                continue;
            }

            if (!ceiling.CalculateVerticalSteelLengthTo(supportPosition).HasValue)
            {
                continue;
            }

            // Strict less-than keeps the earlier ceiling when two bottoms are equal. For example,
            // bottoms at 10 and 8 select the one at 8.
            if (nearest == null || box.Min.Z < nearest.BoundingBox.Min.Z)
            {
                nearest = ceiling;
            }
        }

        return nearest;
    }
}
