/*
 * Holds a length that must be finite and not negative. The constructor throws
 * ArgumentOutOfRangeException otherwise, so every instance carries a usable value, zero included.
 */
using System;

namespace ObteRo.Domain.Instance;

/// <summary>
/// 長さを表すValue Object。単位は利用側が決める（mm または m）。
/// </summary>
public sealed record LengthValueObject
{
    /// <summary>長さの値</summary>
    public double Value { get; }

    public LengthValueObject(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "長さは有限の値である必要があります。");
        }

        // This check runs after the NaN test because NaN < 0.0 is false, so NaN would pass this
        // check on its own.
        if (value < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "長さは0以上である必要があります。");
        }

        Value = value;
    }
}
