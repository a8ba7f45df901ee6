/*
 * Checks one allowable-span calculation service. The first test covers the two axis spans, which
 * it builds from the section modulus, the steel's allowable stress, a seismic coefficient and the
 * unit weight. The second test covers the maximum span taken from an Lsx value.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;
using Xunit;

namespace ObteRo.Tests.Domain;

public class AllowableSpanTests
{
    private readonly AllowableSpanCalculationDomainService _service = new();

    /// <summary>
    /// Only the first stress set holds 2400, and the expected spans below are computed with that
    /// sigma.
    /// </summary>
    private static readonly SteelDefinitionValueObject Steel = new(
        SteelMaterialValueObject.Fe,
        new SteelAllowableStressValueObject(2400, 2400, 1380),
        new SteelAllowableStressValueObject(1600, 1600, 920));

    // A vertical layout swaps the section axes: Lsx bends about Y and Lsy about X.
    // L = sqrt(8 * Z * sigma / (k * w)) with w = 50 kgf/m = 0.5 kgf/cm, in metres.
    [Fact]
    public void VerticalLayoutSwapsSectionAxes()
    {
        var vertical = new BusductLayoutDirectionValueObject(DirectionEnum.Vertical);
        // Zx is 10 and Zy is 40. After the swap, Lsx uses 40: sqrt(8*40*2400/0.5)/100 =
        // sqrt(1,536,000)/100 ≈ 12.39 m. Lsy uses 10, which gives about 6.20 m.
        var modulus = new BusductSectionModulusValueObject(10, 40);
        var weight = new UnitWeightValueObject(50);

        // A coefficient of 1.0 leaves k at 1, so the expected formula needs only the weight.
        var lsx = _service.CalculateAllowableSpanLsx(vertical, modulus, Steel, new HorizontalSeismicCoefficientValueObject(1.0), weight);
        var lsy = _service.CalculateAllowableSpanLsy(vertical, modulus, Steel, new VerticalSeismicCoefficientValueObject(1.0), weight);

        Assert.Equal(Math.Sqrt(8 * 40 * 2400 / 0.5) / 100, lsx!.Value, 9);
        Assert.Equal(Math.Sqrt(8 * 10 * 2400 / 0.5) / 100, lsy!.Value, 9);
    }

    [Theory]
    [InlineData(15.0, 12.0)]
    [InlineData(0.0, null)]
    [InlineData(null, null)]
    public void MaximumSpanIsCappedAtTwelveMetres(double? lsx, double? expected)
    {
        // 15 m comes back capped at 12. A zero span gives no maximum at all rather than zero, and
        // so does a missing one.
        var max = _service.CalculateMaxAllowableSpan(lsx is null ? null : new AllowableSpanLsxValueObject(lsx.Value));

        Assert.Equal(expected, max?.Value);
    }
}
