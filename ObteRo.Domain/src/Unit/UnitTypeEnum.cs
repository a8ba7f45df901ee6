/*
 * Names the kinds of routing unit; the last two names are aliases of existing values.
 */
namespace ObteRo.Domain.Unit
{
    public enum UnitTypeEnum
    {
        HLVLUR,
        HLVLUL,
        VZU,
        HZU,
        HLVLR,
        HLVLL,
        VZ,
        HZ,
        HL,
        VL,
        HLD,
        VLD,
        TerminalFrontSide,
        TerminalBackSide,
        TransformerFrontSide,
        TransformerBackSide,
        EbdToSstRoutingUnit,
        SstToEbdRoutingUnit,
        SstToSstRoutingUnit,
        SstRoutingUnit,
        ShvToSstRoutingUnit,
        ShvToEbdRoutingUnit,
        ShvToShvRoutingUnit,
        ShvRoutingUnit,
        // Same values under the names other parts use.
        HSU = HZU,
        VSU = VZU,
    }
}
