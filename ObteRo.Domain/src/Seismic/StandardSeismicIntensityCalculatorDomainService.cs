/*
 * Maps a seismic class and an installation location to a fixed intensity from a lookup table.
 * Values grow with higher floors and stricter class; for example, class A on a middle floor yields
 * 1.0.
 */
namespace ObteRo.Domain.Seismic;

public sealed class StandardSeismicIntensityCalculatorDomainService
{
    public double Calculate(SeismicClassEnum seismicClass, InstallationLocationEnum location)
    {
        // Enum values not listed throw ArgumentOutOfRangeException, which names whichever argument
        // fell through.
        return location switch
        {
            InstallationLocationEnum.UpperFloor => seismicClass switch
            {
                SeismicClassEnum.S => 2.0,
                SeismicClassEnum.A => 1.5,
                SeismicClassEnum.B => 1.0,
                _ => throw new ArgumentOutOfRangeException(nameof(seismicClass))
            },
            InstallationLocationEnum.MiddleFloor => seismicClass switch
            {
                SeismicClassEnum.S => 1.5,
                SeismicClassEnum.A => 1.0,
                SeismicClassEnum.B => 0.6,
                _ => throw new ArgumentOutOfRangeException(nameof(seismicClass))
            },
            InstallationLocationEnum.BasementOrFirstFloor => seismicClass switch
            {
                SeismicClassEnum.S => 1.0,
                SeismicClassEnum.A => 0.6,
                SeismicClassEnum.B => 0.4,
                _ => throw new ArgumentOutOfRangeException(nameof(seismicClass))
            },
            _ => throw new ArgumentOutOfRangeException(nameof(location))
        };
    }
}
