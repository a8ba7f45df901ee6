/*
 * Exposes seismic intensity calculations by passing each call to one of four domain services that
 * it creates itself. The results depend only on the arguments and on those services, because this
 * class keeps no other state. The standard-intensity calculation takes a class and an installation
 * location. The horizontal and vertical calculations take a standard intensity and a regional
 * coefficient. The derive methods return a derived-intensity value object.
 */
using ObteRo.Domain.ProjectInfo;
using ObteRo.Domain.Seismic;
using System;

namespace ObteRo.Application.Seismic;

/// <summary>
/// 耐震強度計算アプリケーションサービス
/// ProjectInfoの耐震パラメータ導出に使用する計算サービスを提供します。
/// </summary>
public sealed class SeismicIntensityCalculationApplicationService
{
    /// <summary>
    /// The calculators are created by field initializers rather than injected, so each instance of
    /// this service owns its own set.
    /// </summary>
    private readonly StandardSeismicIntensityCalculatorDomainService _standardCalculator = new();
    private readonly HorizontalSeismicCoefficientCalculatorDomainService _horizontalCalculator = new();
    private readonly VerticalSeismicCoefficientCalculatorDomainService _verticalCalculator = new();
    private readonly SeismicIntensityDerivationDomainService _derivationService = new();

    public double CalculateStandardSeismicIntensity(
        SeismicClassEnum seismicClass,
        InstallationLocationEnum installationLocation)
    {
        return _standardCalculator.Calculate(seismicClass, installationLocation);
    }

    public double CalculateHorizontalSeismicIntensity(
        double standardSeismicIntensity,
        double regionalCoefficient)
    {
        // Takes the same two inputs as the vertical calculation and differs only in which
        // calculator is called.
        return _horizontalCalculator.Calculate(standardSeismicIntensity, regionalCoefficient);
    }

    public double CalculateVerticalSeismicIntensity(
        double standardSeismicIntensity,
        double regionalCoefficient)
    {
        return _verticalCalculator.Calculate(standardSeismicIntensity, regionalCoefficient);
    }

    public DerivedSeismicIntensityValueObject DeriveSeismicIntensities(
        SeismicProjectParameterValuesValueObject values,
        InstallationLocationEnum? installationLocation)
    {
        // This is the only method here that null-checks its input. The others take enums or
        // nullable numbers, which are passed through unchanged.
        ArgumentNullException.ThrowIfNull(values);
        return _derivationService.Derive(values, installationLocation);
    }

    public DerivedSeismicIntensityValueObject DeriveFromClassOrLocation(
        SeismicClassEnum seismicClass,
        InstallationLocationEnum? installationLocation,
        double? regionalCoefficient)
    {
        // A null location or regional coefficient is passed to the derivation service as is.
        return _derivationService.DeriveFromClassOrLocation(seismicClass, installationLocation, regionalCoefficient);
    }

    public DerivedSeismicIntensityValueObject DeriveFromStandardAndRegional(
        double? standardSeismicIntensity,
        double? regionalCoefficient)
    {
        // Both inputs are nullable and are passed through unchanged.
        return _derivationService.DeriveFromStandardAndRegional(standardSeismicIntensity, regionalCoefficient);
    }
}
