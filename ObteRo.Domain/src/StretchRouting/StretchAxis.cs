/*
 * Axis choice X, Y or Z; being internal, it is visible only within this assembly.
 */
namespace ObteRo.Domain.StretchRouting;

internal enum StretchAxis
{
    X,
    Y,
    Z,
}
