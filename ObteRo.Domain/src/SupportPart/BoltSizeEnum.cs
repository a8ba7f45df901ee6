/*
 * Bolt sizes M8 to M20, numbered 0 to 4 in declaration order, so the numeric value is not a size.
 */
namespace ObteRo.Domain.SupportPart;

public enum BoltSizeEnum
{
    M8,
    M10,
    M12,
    M16,
    M20,
}
