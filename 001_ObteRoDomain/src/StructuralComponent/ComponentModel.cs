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
    ALCT,
    ALET,
    BasEco,
    BusbarSystem,
    Busduct,
    D_400BBL,
    D_400BBW,
    D_600BBL,
    D_600BBW,
    D_Conduit,
    DoubleSidedFivePipe,
    E1_D2,
    E1_D6,
    EbdDuct,
    Joint100,
    M_Conduit,
    SH,
    SRS,
    ShvBusduct,
    レース,
    // Same values under the names other parts use.
    Ebd = EBD,
    Sst = SST,
    SSt = SST,
    Shv = SHV,
    ShV = SHV,
    Null = None,
    Unknown = Undefined,
    Invalid = Undefined,
}
