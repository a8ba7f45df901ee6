/*
 * Shared numeric constants: the millimetre-per-foot factor, and tolerances for length, parallel,
 * near-zero, rotation, connector-distance and height checks, some of them in feet.
 */
namespace ObteRo.Domain.Geometry;

public static class UnitConstants
{
    /// <summary>
    /// Multiply feet by this to get millimetres; for example 2 ft × 304.8 gives 609.6 mm, and
    /// dividing by it goes back to feet.
    /// </summary>
    public const double MmPerFt = 304.8;

    public const double LengthTolerance = 1e-6;

    public const double ParallelTolerance = 1e-9;

    public const double NearZeroTolerance = 1e-9;

    public const double RotationTolerance = 1e-6;

    public const double ConnectorDistanceToleranceFt = 0.5;

    // 50 mm
    public const double HeightProximityToleranceFt = 0.16404199475065617;
}
