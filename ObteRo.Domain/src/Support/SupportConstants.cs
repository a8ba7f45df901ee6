/*
 * Support sizing margins in millimetres: the extra horizontal member length and the hanger bolt
 * pitch margin.
 */
namespace ObteRo.Domain.Support;

public static class SupportConstants
{
    public const double HorizontalMemberExtraLengthMillimeters = 200;

    public const double HangerBoltPitchMarginMillimeters = 40;
}
