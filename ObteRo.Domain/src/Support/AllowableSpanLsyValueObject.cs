/*
 * Holds the allowable support span along Y and rejects NaN, infinite and negative values at
 * construction.
 */
namespace ObteRo.Domain.Support;

/// <summary>
/// Y方向（主梁幅方向）の許容支持間隔を表すValueObject。
/// </summary>
/// <remarks>
/// <para>公式な公開フィールド</para>
/// </remarks>
public sealed record AllowableSpanLsyValueObject
{
    public double Value { get; }

    public AllowableSpanLsyValueObject(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentOutOfRangeException(nameof(value), "許容支持間隔は有限の値である必要があります。");

        // Zero passes this check, so a zero allowable span is a valid value of this type.
        if (value < 0)
            throw new ArgumentOutOfRangeException(nameof(value), "許容支持間隔は0以上である必要があります。");

        this.Value = value;
    }
}
