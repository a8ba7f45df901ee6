/*
 * Holds the section moduli in the X and Y directions. Any finite double is accepted, including
 * zero and negative values; only NaN and positive or negative infinity throw.
 */
namespace ObteRo.Domain.Busduct;

/// <summary>
/// バスダクト断面性能（断面係数）のドメイン値オブジェクト。
/// X方向とY方向の断面係数を内部単位(ft^3)で保持する。
/// </summary>
public sealed record BusductSectionModulusValueObject
{
    public double SectionModulusX { get; }
    public double SectionModulusY { get; }

    public BusductSectionModulusValueObject(double sectionModulusX, double sectionModulusY)
    {
        // X is checked before Y, so when both values are invalid the exception names
        // sectionModulusX.
        if (double.IsNaN(sectionModulusX) || double.IsInfinity(sectionModulusX))
        {
            throw new ArgumentOutOfRangeException(nameof(sectionModulusX), "X方向の断面係数は有限の値である必要があります。");
        }

        if (double.IsNaN(sectionModulusY) || double.IsInfinity(sectionModulusY))
        {
            throw new ArgumentOutOfRangeException(nameof(sectionModulusY), "Y方向の断面係数は有限の値である必要があります。");
        }

        SectionModulusX = sectionModulusX;
        SectionModulusY = sectionModulusY;
    }
}
