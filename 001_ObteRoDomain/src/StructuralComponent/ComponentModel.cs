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
    Undefined
}
