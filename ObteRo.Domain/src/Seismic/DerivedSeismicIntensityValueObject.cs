/*
 * Groups a standard seismic intensity with its horizontal and vertical coefficients in one
 * immutable record. As a record, two instances are equal when all three parts are equal. Only the
 * standard intensity is checked for null. The horizontal and vertical parts are stored exactly as
 * they are passed in.
 */
using System;

namespace ObteRo.Domain.Seismic;

/// <summary>
/// 甲構造設計標準の標準震度と、それから定まる水平・鉛直震度を表現する派生値オブジェクト。
/// </summary>
public sealed record DerivedSeismicIntensityValueObject {
    public StandardSeismicIntensityValueObject StandardSeismicIntensity { get; }

    public HorizontalSeismicCoefficientValueObject HorizontalSeismicIntensity { get; }

    public VerticalSeismicCoefficientValueObject VerticalSeismicIntensity { get; }

    public DerivedSeismicIntensityValueObject(StandardSeismicIntensityValueObject standardSeismicIntensity, HorizontalSeismicCoefficientValueObject horizontalSeismicIntensity, VerticalSeismicCoefficientValueObject verticalSeismicIntensity) {
        ArgumentNullException.ThrowIfNull(standardSeismicIntensity);
        StandardSeismicIntensity = standardSeismicIntensity;
        HorizontalSeismicIntensity = horizontalSeismicIntensity;
        VerticalSeismicIntensity = verticalSeismicIntensity;
    }
}
