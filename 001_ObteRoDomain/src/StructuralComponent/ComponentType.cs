namespace ObteRo.Domain.StructuralComponent;

/// <summary>
/// Accessory comes after Undefined, so inserting a member before it shifts its value.
/// </summary>
public enum ComponentType
{
    None,
    Duct,
    Joiner,
    Unit,
    Undefined,
    Accessory
}
