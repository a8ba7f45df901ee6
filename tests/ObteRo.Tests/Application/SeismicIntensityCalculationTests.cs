/*
 * Checks the seismic intensity service's three ways of deriving the standard intensity Kh and the
 * horizontal and vertical intensities Khz and Kvz. The first derives them from project values and
 * an installation location. The second takes an entered Kh and regional coefficient Z. The third
 * starts from a seismic class enum and a location. Products of Z are compared to nine decimal
 * places because they come from floating-point multiplication.
 */
using ObteRo.Application.Seismic;
using ObteRo.Domain.ProjectInfo;
using ObteRo.Domain.Seismic;
using Xunit;

namespace ObteRo.Tests.Application;

public class SeismicIntensityCalculationTests
{
    /// <summary>
    /// xUnit builds a new test class instance for each test, so this service is never shared
    /// between tests.
    /// </summary>
    private readonly SeismicIntensityCalculationApplicationService _service = new();

    // Class A on a middle floor gives Kh 1.0; Khz = Kvz = Kh * Z.
    [Fact]
    public void ProjectValuesAndLocationGiveKhKhzKvz()
    {
        // The class is given as the lowercase string "a", and the expected Kh of 1.0 shows it is
        // read as class A.
        var values = new SeismicProjectParameterValuesValueObject { SeismicClass = "a", RegionalCoefficient = 0.9 };

        var derived = _service.DeriveSeismicIntensities(values, InstallationLocationEnum.MiddleFloor);

        Assert.Equal(1.0, derived.StandardSeismicIntensity.Value);
        // 1.0 * 0.9 = 0.9 for both the horizontal and the vertical intensity.
        Assert.Equal(0.9, derived.HorizontalSeismicIntensity.Value, 9);
        Assert.Equal(0.9, derived.VerticalSeismicIntensity.Value, 9);
    }

    [Fact]
    public void EnteredKhAndZGiveKhzAndKvz()
    {
        // Kh 0.6 and Z 0.8 give 0.6 * 0.8 = 0.48 for both Khz and Kvz.
        var derived = _service.DeriveFromStandardAndRegional(0.6, 0.8);

        Assert.Equal(0.48, derived.HorizontalSeismicIntensity.Value, 9);
        Assert.Equal(0.48, derived.VerticalSeismicIntensity.Value, 9);
    }

    [Fact]
    public void ClassAndLocationGiveKhThenCoefficients()
    {
        // Class B on the basement or first floor is expected to give Kh 0.4; with Z 1.0 both
        // coefficients stay 0.4.
        var derived = _service.DeriveFromClassOrLocation(SeismicClassEnum.B, InstallationLocationEnum.BasementOrFirstFloor, 1.0);

        Assert.Equal(0.4, derived.StandardSeismicIntensity.Value);
        Assert.Equal(0.4, derived.HorizontalSeismicIntensity.Value, 9);
        Assert.Equal(0.4, derived.VerticalSeismicIntensity.Value, 9);
    }
}
