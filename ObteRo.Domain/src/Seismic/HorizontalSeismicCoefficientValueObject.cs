/*
 * Wraps a horizontal seismic coefficient and accepts only finite values above zero. Anything else
 * throws ArgumentOutOfRangeException, so every instance that exists holds a usable positive
 * number.
 */
using System;

namespace ObteRo.Domain.Seismic;

/// <summary>
/// 耐震クラスごとの標準震度と小組支持点数から定まる水平震度を表す値オブジェクト。
/// </summary>
public sealed record HorizontalSeismicCoefficientValueObject {
    public double Value { get; }

    public HorizontalSeismicCoefficientValueObject(double value) {
        if (double.IsNaN(value) || double.IsInfinity(value)) {
            throw new ArgumentOutOfRangeException(nameof(value), "水平震度は有限の値である必要があります。");
        }

        // Zero is rejected here as well as negative values, because the bound is strictly greater
        // than zero.
        if (value <= 0.0) {
            throw new ArgumentOutOfRangeException(nameof(value), "水平震度は0より大きい値である必要があります。");
        }

        Value = value;
    }
}
