/*
 * Rotation options: a 90 or 180 degree angle and an X, Y or Z axis.
 */
namespace ObteRo.Commands;

public enum RotateAngleKind
{
    Deg90,
    Deg180
}

public enum RotateAxisKind
{
    X,
    Y,
    Z
}
