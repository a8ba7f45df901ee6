/*
 * Wraps a standard seismic intensity as a double that the constructor checks once to be finite and
 * strictly positive.
 */
using System;

namespace ObteRo.Domain.Seismic;

public sealed record StandardSeismicIntensityValueObject
{
    public StandardSeismicIntensityValueObject(double value)
    {
        // NaN must be rejected here, because NaN <= 0 is false and NaN would otherwise pass the
        // later check.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "標準震度は有限の値である必要があります。");
        }

        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "標準震度は0より大きい値である必要があります。");
        }

        Value = value;
    }

    public double Value { get; }
}
