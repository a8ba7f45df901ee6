namespace ObteRo.Domain.StructuralComponent;

/// <summary>
/// HLJ, VLJ and PJ also appear in JoinerTypeEnum; the enums are separate types.
/// </summary>
public enum ComponentShape
{
    None,
    HD,
    TF,
    TL,
    HLJ,
    VLJ,
    PJ,
    HZU,
    VZU,
    HLVLUL,
    HLVLUR,
    HL,
    VL,
    JOINT,
    HZ,
    VZ,
    HLVLL,
    HLVLR,
    Undefined
}
