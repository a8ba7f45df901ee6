/*
 * Derives a weight by multiplying a unit weight per metre by a length in metres, and rejects any
 * product that is not finite and positive.
 */
using System;

namespace ObteRo.Domain.Instance;

/// <summary>
/// 重量（kgf）を表すValue Object。
/// </summary>
public sealed record WeightValueObject
{
    /// <summary>重量の値（kgf）</summary>
    public double Value { get; }

    /// <summary>
    /// WeightValueObjectの新しいインスタンスを初期化する。
    /// </summary>
    /// <param name="unitWeight">単位重量（kgf/m）</param>
    /// <param name="length">長さ（m）</param>
    public WeightValueObject(UnitWeightValueObject unitWeight, LengthValueObject length)
    {
        ArgumentNullException.ThrowIfNull(unitWeight);
        ArgumentNullException.ThrowIfNull(length);

        // 7.85 kgf/m times 2 m gives 15.7 kgf; checking the product rather than the inputs catches
        // a zero, negative or overflowing result whatever the length holds.
        var weightValue = unitWeight.Value * length.Value;
        // nameof(Value) is the name reported in the exception, because the failing quantity is the
        // product and not either argument.
        ValidatePositiveFiniteValue(nameof(Value), weightValue);

        Value = weightValue;
    }

    /// <summary>
    /// 値が有限かつ正であることを検証する。
    /// </summary>
    /// <param name="paramName">引数名</param>
    /// <param name="value">重量値（kgf）</param>
    private static void ValidatePositiveFiniteValue(string paramName, double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(paramName, "重量は有限の値である必要があります。");
        }

        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(paramName, "重量は0より大きい必要があります。");
        }
    }
}
