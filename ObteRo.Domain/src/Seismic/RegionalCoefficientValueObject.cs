/*
 * Holds a regional coefficient that must be finite and above zero. NaN, infinity, zero and
 * negative values each throw ArgumentOutOfRangeException when the object is constructed.
 */
using System;

namespace ObteRo.Domain.Seismic;

/// <summary>
/// 小組支持点数から求める地域係数を表す値オブジェクト。
/// </summary>
public sealed record RegionalCoefficientValueObject {
    public double Value { get; }

    public RegionalCoefficientValueObject(double value) {
        if (double.IsNaN(value) || double.IsInfinity(value)) {
            throw new ArgumentOutOfRangeException(nameof(value), "地域係数は有限の値である必要があります。");
        }

        if (value <= 0.0) {
            throw new ArgumentOutOfRangeException(nameof(value), "地域係数は0より大きい値である必要があります。");
        }

        Value = value;
    }
}
