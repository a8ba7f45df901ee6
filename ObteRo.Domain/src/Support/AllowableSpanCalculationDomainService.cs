/*
 * Computes the allowable seismic support spacing for a busduct by solving Z·σ = k·w·L²/8 for L. Z
 * is the section modulus, σ the steel's short-term allowable bending stress, k a seismic
 * coefficient and w the unit weight. The Lsx and Lsy methods each pick a section-modulus axis from
 * the layout direction and delegate to the shared generic CalculateSpan. CalculateSpan returns
 * null instead of throwing when an input or result is non-positive or non-finite.
 * CalculateMaxAllowableSpan takes an Lsx result and caps it at 12 m, and no state is kept between
 * calls.
 */
using System;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;

namespace ObteRo.Domain.Support;

/// <summary>
/// 허용지지간격을 계산하는 Domain Service
/// </summary>
public sealed class AllowableSpanCalculationDomainService
{
    /// <summary>
    /// Comes from the wL²/8 bending moment of a uniformly loaded simple span.
    /// </summary>
    private const double SpanCoefficient = 8.0;
    private const double CentimetersPerMeter = 100.0;
    /// <summary>
    /// This cap applies only in CalculateMaxAllowableSpan, so the Lsx and Lsy results can exceed 12
    /// m.
    /// </summary>
    private const double MaxAllowableSpanMeters = 12.0;

    public AllowableSpanLsxValueObject? CalculateAllowableSpanLsx(
        BusductLayoutDirectionValueObject layoutDirection,
        BusductSectionModulusValueObject sectionModulus,
        SteelDefinitionValueObject steelDefinition,
        HorizontalSeismicCoefficientValueObject horizontalSeismicCoefficient,
        UnitWeightValueObject unitWeight)
    {
        ArgumentNullException.ThrowIfNull(layoutDirection);
        ArgumentNullException.ThrowIfNull(sectionModulus);
        ArgumentNullException.ThrowIfNull(steelDefinition);
        ArgumentNullException.ThrowIfNull(horizontalSeismicCoefficient);
        ArgumentNullException.ThrowIfNull(unitWeight);

        var allowableBendingStress = steelDefinition.GetShortTermAllowableBendingStress();
        // A horizontal layout uses the X modulus for Lsx, and any other direction uses Y.
        return CalculateSpan<AllowableSpanLsxValueObject>(
            layoutDirection.Value == DirectionEnum.Horizontal
                ? sectionModulus.SectionModulusX
                : sectionModulus.SectionModulusY,
            allowableBendingStress.Value,
            horizontalSeismicCoefficient.Value,
            unitWeight,
            value => new AllowableSpanLsxValueObject(value));
    }

    public AllowableSpanLsyValueObject? CalculateAllowableSpanLsy(
        BusductLayoutDirectionValueObject layoutDirection,
        BusductSectionModulusValueObject sectionModulus,
        SteelDefinitionValueObject steelDefinition,
        VerticalSeismicCoefficientValueObject verticalSeismicCoefficient,
        UnitWeightValueObject unitWeight)
    {
        ArgumentNullException.ThrowIfNull(layoutDirection);
        ArgumentNullException.ThrowIfNull(sectionModulus);
        ArgumentNullException.ThrowIfNull(steelDefinition);
        ArgumentNullException.ThrowIfNull(verticalSeismicCoefficient);
        ArgumentNullException.ThrowIfNull(unitWeight);

        var allowableBendingStress = steelDefinition.GetShortTermAllowableBendingStress();
        // The axes are the reverse of Lsx, so a horizontal layout uses Y here.
        return CalculateSpan<AllowableSpanLsyValueObject>(
            layoutDirection.Value == DirectionEnum.Horizontal
                ? sectionModulus.SectionModulusY
                : sectionModulus.SectionModulusX,
            allowableBendingStress.Value,
            verticalSeismicCoefficient.Value,
            unitWeight,
            value => new AllowableSpanLsyValueObject(value));
    }

    public MaxAllowableSeismicSupportSpanLsValueObject? CalculateMaxAllowableSpan(
        AllowableSpanLsxValueObject? allowableSpanLsx)
    {
        if (allowableSpanLsx is null)
        {
            return null;
        }

        var maxSpan = allowableSpanLsx.Value;
        if (double.IsNaN(maxSpan) || double.IsInfinity(maxSpan) || maxSpan <= 0)
        {
            return null;
        }

        // For example, an Lsx of 15.3 m becomes 12 m, while 8.5 m stays 8.5 m.
        var constrainedSpan = Math.Min(maxSpan, MaxAllowableSpanMeters);
        return new MaxAllowableSeismicSupportSpanLsValueObject(constrainedSpan);
    }

    private static TValueObject? CalculateSpan<TValueObject>(
        double sectionModulus,
        double allowableBendingStress,
        double seismicCoefficient,
        UnitWeightValueObject unitWeight,
        Func<double, TValueObject> factory)
        where TValueObject : class
    {
        ArgumentNullException.ThrowIfNull(unitWeight);

        // NaN inputs pass these comparisons and are caught by the NaN check after the square root.
        if (sectionModulus <= 0
            || allowableBendingStress <= 0
            || seismicCoefficient <= 0)
        {
            return null;
        }

        // The square root is treated as centimeters, so Z and σ must be in units that match
        // kgf/cm.
        var unitWeightKgfPerCm = unitWeight.ToKgfPerCentimeter();
        if (unitWeightKgfPerCm <= 0)
        {
            return null;
        }

        var numerator = SpanCoefficient * sectionModulus * allowableBendingStress;
        var denominator = seismicCoefficient * unitWeightKgfPerCm;
        // For example, Z=10, σ=2000, k=0.5 and w=0.2 give sqrt(160000/0.1) ≈ 1264.9 cm, or 12.65
        // m.
        var spanCentimeters = Math.Sqrt(numerator / denominator);
        // Positive inputs can still overflow to infinity or underflow to zero, and this check
        // catches both.
        if (double.IsNaN(spanCentimeters) || double.IsInfinity(spanCentimeters) || spanCentimeters <= 0)
        {
            return null;
        }

        var spanMeters = spanCentimeters / CentimetersPerMeter;
        if (double.IsNaN(spanMeters) || double.IsInfinity(spanMeters) || spanMeters <= 0)
        {
            return null;
        }

        // The factory wraps the meters value in the caller's value-object type, so one routine
        // serves both Lsx and Lsy.
        return factory(spanMeters);
    }
}
