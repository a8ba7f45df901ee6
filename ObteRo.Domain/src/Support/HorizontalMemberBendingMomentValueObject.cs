/*
 * Computes a horizontal member's bending moment from a static load, a seismic load and an arm
 * length, and keeps the result only when it is finite and greater than zero. Example: a static
 * load of 2, a seismic load of 1 and an arm of 1.5 give (1 + 2) * 150 / 4 = 112.5.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// 横架材の曲げモーメント。
/// M = (Ps + Po) * l / 4 を表す。
/// 単には cm で扱うため、入力の長さ（m）は 100 を掛けて cm に変換する。
/// - Ps: 静荷重 (kN)
/// - Po: 地震荷重 (kN)
/// - l: モーメント腕の長さ (m)
/// </summary>
public sealed record HorizontalMemberBendingMomentValueObject
{
    private const double CentimetersPerMeter = 100.0;
    private const double MomentDenominator = 4.0;

    public double Value { get; }

    public HorizontalMemberBendingMomentValueObject(
        StaticLoadValueObject staticLoad,
        HorizontalMemberSeismicLoadValueObject seismicLoad,
        LengthValueObject momentArmLength)
    {
        ArgumentNullException.ThrowIfNull(staticLoad);
        ArgumentNullException.ThrowIfNull(seismicLoad);
        ArgumentNullException.ThrowIfNull(momentArmLength);

        // The arm length is scaled by 100 before the multiplication, so 1.5 becomes 150.
        var momentArmCentimeters = momentArmLength.Value * CentimetersPerMeter;
        var value = ((seismicLoad.Value + staticLoad.Value) * momentArmCentimeters) / MomentDenominator;

        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(Value), "曲げモーメントは有限の値である必要があります。");
        }

        // Zero is rejected as well, so a zero arm length fails here.
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Value), "曲げモーメントは0より大きい必要があります。");
        }

        Value = value;
    }
}
