/*
 * Rated currents whose numeric value equals the number in the name, so a cast to int gives that
 * figure; for example, (int)A1250 is 1250.
 */
namespace ObteRo.Domain.StructuralComponent;

public enum RatedCurrentEnum
{
    A600 = 600,
    A630 = 630,
    A800 = 800,
    A1000 = 1000,
    A1200 = 1200,
    A1250 = 1250,
    A1500 = 1500,
    A1600 = 1600,
    A2000 = 2000,
    A2500 = 2500,
    A3000 = 3000,
    A3150 = 3150,
    A3500 = 3500,
    A4000 = 4000,
    A4500 = 4500,
    A5000 = 5000,
    A5500 = 5500,
    A6000 = 6000,
}
