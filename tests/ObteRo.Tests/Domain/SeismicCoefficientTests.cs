/*
 * Tests how seismic intensities are derived. The standard intensity Kh is looked up from seismic
 * class and installation floor. The horizontal and vertical intensities are built from
 * project-entered values, the class or location, and the regional coefficient Z. A null result, or
 * a null intensity inside it, marks a value that could not be derived.
 */
using ObteRo.Domain.ProjectInfo;
using ObteRo.Domain.Seismic;
using Xunit;

namespace ObteRo.Tests.Domain;

public class SeismicCoefficientTests
{
    private readonly SeismicIntensityDerivationDomainService _service = new();

    [Theory]
    [InlineData(InstallationLocationEnum.UpperFloor, SeismicClassEnum.S, 2.0)]
    [InlineData(InstallationLocationEnum.MiddleFloor, SeismicClassEnum.B, 0.6)]
    [InlineData(InstallationLocationEnum.BasementOrFirstFloor, SeismicClassEnum.A, 0.6)]
    public void StandardIntensityFollowsFloorAndClass(InstallationLocationEnum location, SeismicClassEnum seismicClass, double expectedKh)
    {
        // Class S on an upper floor gives 2.0. Class B on a middle floor and class A in a basement
        // or first floor both give 0.6.
        Assert.Equal(expectedKh, new StandardSeismicIntensityCalculatorDomainService().Calculate(seismicClass, location));
    }

    // Project-entered values win over computed ones; without Z no coefficient is derived; an
    // unknown class or an undetermined location derives nothing.
    [Theory]
    [InlineData("A", 0.8, 0.5, null, InstallationLocationEnum.MiddleFloor, 0.5, 0.4, 0.4)]
    [InlineData("A", 0.8, null, 0.3, InstallationLocationEnum.MiddleFloor, 1.0, 0.3, 0.8)]
    [InlineData("A", null, null, null, InstallationLocationEnum.MiddleFloor, 1.0, null, null)]
    [InlineData("X", 0.8, 0.5, null, InstallationLocationEnum.MiddleFloor, null, null, null)]
    [InlineData("A", 0.8, 0.5, null, null, null, null, null)]
    public void DeriveFromProjectValues(
        string seismicClass, double? z, double? kh, double? khz, InstallationLocationEnum? location,
        double? expectedKh, double? expectedKhz, double? expectedKvz)
    {
        // Only these four project values are set, and every other property keeps its default.
        var values = new SeismicProjectParameterValuesValueObject
        {
            SeismicClass = seismicClass,
            RegionalCoefficient = z,
            StandardSeismicIntensity = kh,
            HorizontalSeismicIntensity = khz,
        };

        // In the first row Kh 0.5 and Z 0.8 give 0.4 (0.5 × 0.8) for both intensities. In the
        // second row the entered 0.3 is kept as the horizontal value, while the vertical one is
        // the computed Kh times Z, 1.0 × 0.8 = 0.8.
        var derived = _service.Derive(values, location);

        Assert.Equal(expectedKh, derived?.StandardSeismicIntensity.Value);
        // Products such as 0.5 × 0.8 need not be exact in binary, so the intensities are compared
        // to nine decimal places.
        AssertNear(expectedKhz, derived?.HorizontalSeismicIntensity?.Value);
        AssertNear(expectedKvz, derived?.VerticalSeismicIntensity?.Value);
    }

    [Theory]
    [InlineData(0.0)]
    [InlineData(double.NaN)]
    [InlineData(double.PositiveInfinity)]
    public void InvalidRegionalCoefficientLeavesOnlyKh(double z)
    {
        // Zero, NaN or infinite Z still yields Kh 2.0 for class S on an upper floor, but both
        // derived intensities stay null.
        var fromClass = _service.DeriveFromClassOrLocation(SeismicClassEnum.S, InstallationLocationEnum.UpperFloor, z);

        Assert.Equal(2.0, fromClass!.StandardSeismicIntensity.Value);
        Assert.Null(fromClass.HorizontalSeismicIntensity);
        Assert.Null(fromClass.VerticalSeismicIntensity);
        // With the same unusable Z, the standard-plus-regional derivation returns no result at
        // all.
        Assert.Null(_service.DeriveFromStandardAndRegional(0.6, z));
    }

    private static void AssertNear(double? expected, double? actual)
    {
        // Either both values are null or both are present; a value on only one side fails.
        Assert.Equal(expected.HasValue, actual.HasValue);
        if (expected.HasValue)
        {
            Assert.Equal(expected.Value, actual!.Value, 9);
        }
    }
}
