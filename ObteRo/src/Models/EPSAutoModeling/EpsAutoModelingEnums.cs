/*
 * Enums for EPS auto modeling notification severity, which view to refresh, bus duct end part kind
 * and support steel type.
 */
using Autodesk.Revit.DB;

namespace ObteRo.Models.EPSAutoModeling;

public enum EpsAutoModelingNotificationLevel
{
    Information,
    Warning,
    Error
}

public enum EpsAutoModelingViewRefreshTarget
{
    Both,
    LeftOnly,
    RightOnly
}

public enum EpsAutoModelingBusDuctEndPartKind
{
    None,
    Ded,
    Fejd,
    Fejs,
    Dej
}

public enum EpsAutoModelingSupportSteelType
{
    FixedSp,
    Mid,
    Mixed
}
