namespace ObteRo.Domain.StructuralComponent;

/// <summary>
/// None is the default value; Undefined is a separate member.
/// </summary>
public enum ComponentModel
{
    None,
    EBD,
    SST,
    SHV,
    Undefined,
    D_400BBL,
    D_400BBW,
    D_600BBL,
    D_600BBW,
    DoubleSidedFivePipe,
    SRS,
    レース,
    // Same values under the names other parts use.
    Null = None,
    Unknown = Undefined,
    Invalid = Undefined,
}
