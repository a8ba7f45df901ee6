/*
 * Section direction of a support part: X or Y.
 */
namespace ObteRo.Domain.SupportPart;

public enum SupportPartSectionDirectionEnum
{
    X,
    Y,
}
