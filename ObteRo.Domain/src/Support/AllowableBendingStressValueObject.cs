/*
 * Wraps a bending stress together with the allowable-stress term it applies to, accepting only
 * finite values above zero and a defined term.
 */
namespace ObteRo.Domain.Support;

/// <summary>
/// 部材の許容曲げ応力を表すValueObject。
/// </summary>
/// <remarks>
/// <para>公式な公開フィールドペア</para>
/// </remarks>
public sealed record AllowableBendingStressValueObject
{
    public double Value { get; }
    public AllowableStressTermEnum Term { get; }

    public AllowableBendingStressValueObject(double value, AllowableStressTermEnum term)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentOutOfRangeException(nameof(value), "許容曲げ応力は有限の値である必要があります。");

        if (value <= 0)
            throw new ArgumentOutOfRangeException(nameof(value), "許容曲げ応力は0より大きい必要があります。");

        // Enum.IsDefined rejects integers cast to the enum that match no declared member, which
        // the parameter type alone would let through.
        if (!Enum.IsDefined(term))
            throw new ArgumentOutOfRangeException(nameof(term), "許容応力度の適用区分が不正です。");

        this.Value = value;
        this.Term = term;
    }
}
