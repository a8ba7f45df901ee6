/*
 * Seven support kinds, each naming a strength calculation type, numbered 0 to 6.
 */
namespace ObteRo.Domain.Support;

public enum SupportStrengthCalculationTypeEnum
{
    HangerSupport,
    BraceHangerSupport,
    SeismicFrameSupport,
    SeismicCeilingSupport,
    BraceCeilingSupport,
    SeismicPostSupport,
    SeismicWallBracketSupport,
}
