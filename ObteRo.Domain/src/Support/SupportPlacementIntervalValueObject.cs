/*
 * Wraps a support placement interval as a double and rejects NaN, infinite, zero and negative
 * values in the constructor, so the stored value is checked once when the object is built.
 */
namespace ObteRo.Domain.Support;

/// <summary>
/// 支持材配置間隔を表す値オブジェクト。
/// </summary>
public sealed record SupportPlacementIntervalValueObject
{
    /// <summary>
    /// 支持材配置間隔値。
    /// </summary>
    public double Value { get; }

    /// <summary>
    /// 値オブジェクトを生成する。
    /// </summary>
    /// <param name="value">支持材配置間隔値。</param>
    /// <exception cref="ArgumentOutOfRangeException">値が不正な場合。</exception>
    public SupportPlacementIntervalValueObject(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "支持材配置間隔は有限値である必要があります。");
        }

        // The finite check runs first, so this comparison only sees real numbers; zero fails here
        // along with negatives.
        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "支持材配置間隔は0より大きい値である必要があります。");
        }

        Value = value;
    }
}
