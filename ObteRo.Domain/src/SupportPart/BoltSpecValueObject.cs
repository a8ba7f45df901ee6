/*
 * Bundles a bolt size with its cross-sectional area and its short-term and long-term allowable
 * pullout forces. Construction fails unless the size is non-null and all three numbers are finite
 * and greater than zero. Each number is tested for NaN or infinity before its sign, because NaN
 * compares false with 0.0 and would otherwise slip past the <= 0.0 test.
 */
namespace ObteRo.Domain.SupportPart;

public sealed record BoltSpecValueObject
{
    public BoltSpecValueObject(
        BoltSizeValueObject size,
        double crossSectionalArea,
        double shortTermAllowablePulloutForce,
        double longTermAllowablePulloutForce)
    {
        ArgumentNullException.ThrowIfNull(size);

        // The checks run in parameter order, so when several values are bad only the first is
        // reported; for example, an area of 0.0 together with a NaN short-term force throws for
        // crossSectionalArea.
        if (double.IsNaN(crossSectionalArea) || double.IsInfinity(crossSectionalArea))
        {
            throw new ArgumentOutOfRangeException(
                nameof(crossSectionalArea),
                "断面積は有限の値である必要があります。");
        }

        if (crossSectionalArea <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(crossSectionalArea),
                "断面積は0より大きい必要があります。");
        }

        if (double.IsNaN(shortTermAllowablePulloutForce) || double.IsInfinity(shortTermAllowablePulloutForce))
        {
            throw new ArgumentOutOfRangeException(
                nameof(shortTermAllowablePulloutForce),
                "短期許容引抜力は有限の値である必要があります。");
        }

        if (shortTermAllowablePulloutForce <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(shortTermAllowablePulloutForce),
                "短期許容引抜力は0より大きい必要があります。");
        }

        if (double.IsNaN(longTermAllowablePulloutForce) || double.IsInfinity(longTermAllowablePulloutForce))
        {
            throw new ArgumentOutOfRangeException(
                nameof(longTermAllowablePulloutForce),
                "長期許容引抜力は有限の値である必要があります。");
        }

        if (longTermAllowablePulloutForce <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(longTermAllowablePulloutForce),
                "長期許容引抜力は0より大きい必要があります。");
        }

        // The properties are set only after every check has passed, so a constructor that throws
        // never yields an instance.
        Size = size;
        CrossSectionalArea = crossSectionalArea;
        ShortTermAllowablePulloutForce = shortTermAllowablePulloutForce;
        LongTermAllowablePulloutForce = longTermAllowablePulloutForce;
    }

    public BoltSizeValueObject Size { get; }

    public double CrossSectionalArea { get; }

    public double ShortTermAllowablePulloutForce { get; }

    public double LongTermAllowablePulloutForce { get; }
}
