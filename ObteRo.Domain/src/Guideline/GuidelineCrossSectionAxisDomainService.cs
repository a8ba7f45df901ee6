/*
 * Chooses an up/right pair for a guideline's cross section by trying, in order, the reference
 * plane normal, then the reference direction crossed with that normal, then the line direction's
 * own fallback. Any attempt whose projection or cross product comes out zero is skipped.
 */
using System;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Guideline;

/// <summary>
/// ガイドラインの断面直交軸を決める。完全に代数的で API 非依存.
/// 断面軸を線方向と必ず直交させる。
/// </summary>
public class GuidelineCrossSectionAxisDomainService
{
    /// <param name="direction">ガイドライン線の方向</param>
    /// <param name="referenceDirection">参照方向 (XAxis 等). 不要なら null</param>
    /// <param name="referencePlaneNormal">参照平面の法線. 不要なら null</param>
    public (DirectionValueObject Up, DirectionValueObject Right) Resolve(
        DirectionValueObject direction,
        DirectionValueObject referenceDirection,
        DirectionValueObject referencePlaneNormal)
    {
        ArgumentNullException.ThrowIfNull(direction);
        var dir = direction.Normalize();

        // The plane normal becomes Up unless it is parallel to the line, and Right is the line
        // crossed with Up.
        var projectedSource = TryProjectOntoPerpendicularPlane(referencePlaneNormal, dir);
        if (projectedSource is not null)
        {
            var right = dir.CrossProduct(projectedSource);
            if (!right.IsZero())
            {
                return (projectedSource.Normalize(), right.Normalize());
            }
        }

        // This needs both references, and parallel references leave it null, which makes the next
        // projection null as well.
        DirectionValueObject sourceNormal = null;
        if (referenceDirection is not null && referencePlaneNormal is not null)
        {
            var normal = referenceDirection.CrossProduct(referencePlaneNormal);
            if (!normal.IsZero())
            {
                sourceNormal = normal.Normalize();
            }
        }

        var derived = TryProjectOntoPerpendicularPlane(sourceNormal, dir);
        if (derived is not null)
        {
            // Here the projected source serves as Right and Up is derived from it, the reverse of
            // the first attempt.
            var up = derived.CrossProduct(dir);
            if (!up.IsZero())
            {
                return (up.Normalize(), derived);
            }
        }

        // This is reached when no reference is usable, for example when both are null.
        var fallback = dir.FindOrthogonalFallback();
        var fallbackRight = dir.CrossProduct(fallback).Normalize();

        return (fallback, fallbackRight);
    }

    private static DirectionValueObject TryProjectOntoPerpendicularPlane(
        DirectionValueObject candidate,
        DirectionValueObject direction)
    {
        // Null, zero or line-parallel candidates return null so the caller moves on to its next
        // attempt.
        if (candidate is null || candidate.IsZero())
        {
            return null;
        }

        var projected = candidate.Normalize().ProjectOntoPlane(direction);
        return projected.IsZero() ? null : projected;
    }
}
