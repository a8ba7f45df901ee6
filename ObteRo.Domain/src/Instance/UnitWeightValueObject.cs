/*
 * Holds a finite, strictly positive weight per metre and converts it to a per-centimetre figure.
 */
using System;

namespace ObteRo.Domain.Instance;

/// <summary>
/// 単位重量（kgf/m）を表すValue Object。
/// </summary>
public sealed record UnitWeightValueObject
{
    private const double CentimetersPerMeter = 100.0;

    /// <summary>単位重量の値（kgf/m）</summary>
    public double Value { get; }

    /// <summary>
    /// UnitWeightValueObjectの新しいインスタンスを初期化する。
    /// </summary>
    /// <param name="value">単位重量の値（kgf/m）</param>
    public UnitWeightValueObject(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "単位重量は有限の値である必要があります。");
        }

        // Zero is rejected along with negative values, so a stored value is always greater than 0.
        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "単位重量は0より大きい必要があります。");
        }

        Value = value;
    }

    /// <summary>
    /// 単位重量をkgf/cmへ変換する。
    /// </summary>
    public double ToKgfPerCentimeter()
    {
        // Dividing by 100 converts per metre to per centimetre, so 7.85 kgf/m becomes 0.0785
        // kgf/cm.
        return Value / CentimetersPerMeter;
    }
}
