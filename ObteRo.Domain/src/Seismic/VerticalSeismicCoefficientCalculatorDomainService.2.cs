/*
 * Returns ks times z halved, so ks 1.0 and z 0.6 give 0.3.
 */
namespace ObteRo.Domain.Seismic;

public sealed class VerticalSeismicCoefficientCalculatorDomainService
{
    public double Calculate(double ks, double z)
    {
        return ks * z / 2.0;
    }
}
