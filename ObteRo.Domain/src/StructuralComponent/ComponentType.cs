/*
 * Component categories. Busduct and BusductSst equal Duct, Null equals None, and Unknown and
 * Invalid equal Undefined, so each of those names is the same value as its target.
 */
namespace ObteRo.Domain.StructuralComponent;

public enum ComponentType
{
    None,
    Duct,
    Joiner,
    Unit,
    Undefined,
    Accessory,
    Coupling1,
    Coupling2,
    ElectricalDevice,
    InnerRootEnd,
    OuterCornerEnd,
    SpecialStraight,
    Straight,
    Type0,
    Uncategorized,
    // Same values under the names other parts use.
    Busduct = Duct,
    BusductSst = Duct,
    Null = None,
    Unknown = Undefined,
    Invalid = Undefined,
}
