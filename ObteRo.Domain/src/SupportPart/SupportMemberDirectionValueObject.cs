/*
 * Holds one finite Z component and classifies the member on demand in ResolveMemberRole, which
 * uses only the magnitude of that value, so the sign plays no part.
 */
using System;

namespace ObteRo.Domain.SupportPart;

// SupportMemberDirectionValueObject
//
// 支持部材の方向ベクトルの Z 成分を表す値オブジェクト。Z 成分から支持部材の
// 役割を決定する。|Z|>=0.85 を縦材、|Z|<=0.25 を横材、それ以外
// （0.25<|Z|<0.85）を斜材と分類する。
public sealed record SupportMemberDirectionValueObject
{
    private const double VerticalThreshold = 0.85;
    private const double HorizontalThreshold = 0.25;

    public SupportMemberDirectionValueObject(double directionZ)
    {
        if (double.IsNaN(directionZ) || double.IsInfinity(directionZ))
        {
            throw new ArgumentOutOfRangeException(
                nameof(directionZ),
                "方向ベクトルのZ成分は有限値で指定してください");
        }

        DirectionZ = directionZ;
    }

    /// <summary>方向ベクトルの Z 成分（有限値）。</summary>
    public double DirectionZ { get; }

    /// <summary>DirectionZ の絶対値から支持部材の役割を決定する。</summary>
    public MemberRole ResolveMemberRole()
    {
        var absZ = Math.Abs(DirectionZ);
        // DirectionZ is not limited to [-1, 1], so a value such as -3.0 is clamped to 1.0 and
        // classed as vertical.
        if (absZ > 1.0)
        {
            absZ = 1.0;
        }

        // Vertical is tested first, and both bounds are inclusive: exactly 0.85 is vertical,
        // exactly 0.25 is horizontal, and 0.5 falls through to diagonal.
        if (absZ >= VerticalThreshold)
        {
            return MemberRole.Vertical;
        }

        if (absZ <= HorizontalThreshold)
        {
            return MemberRole.Horizontal;
        }

        return MemberRole.Diagonal;
    }
}
