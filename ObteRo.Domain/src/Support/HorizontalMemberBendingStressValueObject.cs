/*
 * Divides a bending moment by a section modulus and keeps the quotient only when it is finite and
 * greater than zero.
 */
using ObteRo.Domain.SupportPart;

namespace ObteRo.Domain.Support;

/// <summary>
/// 横架材の曲げ応力。
/// M/Z として計算する。
/// </summary>
public sealed record HorizontalMemberBendingStressValueObject
{
    public double Value { get; }

    public HorizontalMemberBendingStressValueObject(
        HorizontalMemberBendingMomentValueObject bendingMoment,
        SupportPartSectionModulusValueObject sectionModulus)
    {
        ArgumentNullException.ThrowIfNull(bendingMoment);
        ArgumentNullException.ThrowIfNull(sectionModulus);

        // For example, a moment of 112.5 over a modulus of 25 gives 4.5; a zero modulus gives
        // infinity, which the next check rejects.
        var value = bendingMoment.Value / sectionModulus.Value;

        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(Value), "曲げ応力は有限の値である必要があります。");
        }

        // A negative modulus gives a negative quotient and is rejected here.
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Value), "曲げ応力は0より大きい必要があります。");
        }

        Value = value;
    }
}
