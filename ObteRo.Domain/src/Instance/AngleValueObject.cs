/*
 * Holds an angle in degrees as any finite double. Negative values and values past 360 are kept as
 * given, not wrapped into a range.
 */
using System;

namespace ObteRo.Domain.Instance;

/// <summary>
/// 角度（度）を表すValue Object。
/// </summary>
public sealed record AngleValueObject
{
    /// <summary>角度の値（度）</summary>
    public double Value { get; }

    public AngleValueObject(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "角度は有限の値である必要があります。");
        }

        Value = value;
    }
}
