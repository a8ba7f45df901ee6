/*
 * Divides one bending moment by the X-axis and Y-axis section moduli and adopts the larger of the
 * two stresses together with its axis. Every stress must be finite and strictly positive.
 */
using ObteRo.Domain.SupportPart;

namespace ObteRo.Domain.Support;

public sealed record VerticalMemberBendingStressValueObject
{
    /// <summary>
    /// 強軸方向の曲げ応力[N/mm2],[MPa]
    /// </summary>
    public double StressX { get; }

    /// <summary>
    /// 弱軸方向の曲げ応力[N/mm2],[MPa]
    /// </summary>
    public double StressY { get; }

    /// <summary>
    /// 採用する曲げ応力[N/mm2],[MPa]
    /// </summary>
    public double AdoptedStress { get; }

    /// <summary>
    /// 曲げ応力を採用した軸方向
    /// </summary>
    public SupportPartSectionDirectionEnum AdoptedDirection { get; }

    public VerticalMemberBendingStressValueObject(
        VerticalMemberBendingMomentValueObject bendingMoment,
        SupportPartSectionModulusValueObject sectionModulusX,
        SupportPartSectionModulusValueObject sectionModulusY)
    {
        ArgumentNullException.ThrowIfNull(bendingMoment);
        ArgumentNullException.ThrowIfNull(sectionModulusX);
        ArgumentNullException.ThrowIfNull(sectionModulusY);

        StressX = CalculateStress(bendingMoment.Value, sectionModulusX);
        StressY = CalculateStress(bendingMoment.Value, sectionModulusY);

        // On a tie, X is adopted. For example, StressX 30 and StressY 45 adopt Y with 45, while 40
        // and 40 adopt X.
        if (StressX >= StressY)
        {
            AdoptedStress = StressX;
            AdoptedDirection = SupportPartSectionDirectionEnum.X;
            return;
        }

        AdoptedStress = StressY;
        AdoptedDirection = SupportPartSectionDirectionEnum.Y;
    }

    private static double CalculateStress(
        double bendingMoment,
        SupportPartSectionModulusValueObject sectionModulus)
    {
        // A zero modulus gives infinity, or NaN when the moment is also zero, and both are caught
        // by the next check. A zero moment gives 0, which is rejected below even though the moment
        // type itself allows 0.
        var stress = bendingMoment / sectionModulus.Value;

        if (double.IsNaN(stress) || double.IsInfinity(stress))
        {
            throw new ArgumentOutOfRangeException(
                nameof(bendingMoment),
                "曲げ応力は有限の値である必要があります。");
        }

        // A negative modulus gives a negative stress, which is rejected here as well.
        if (stress <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bendingMoment),
                "曲げ応力は0より大きい必要があります。");
        }

        return stress;
    }
}
