/*
 * Four cell-level enums for EPS auto modeling: marker kind, tap direction, cut line end and
 * floor-bottom support marker, each starting with None.
 */
using Autodesk.Revit.DB;

namespace ObteRo.Models.EPSAutoModeling;

public enum EPSAutoModelingMarkerKind
{
    None,
    D,
    Fejd,
    Side
}

public enum EPSAutoModelingTapDirection
{
    None,
    Normal,
    Reverse
}

public enum EPSAutoModelingLineCut
{
    None,
    UpperEnd,
    LowerEnd
}

public enum EPSAutoModelingFloorBottomMarkerKind
{
    None,
    FixedSupportMaterial,
    MidSupportMaterial,
    SpringSupportMaterial
}
