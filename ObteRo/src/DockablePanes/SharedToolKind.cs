/*
 * Twenty tool kinds: route create, stretch, split and fill tools in plain and V2 forms, plus
 * connect, insert, circuit layout and rotate tools.
 */
namespace ObteRo.DockablePanes;

public enum SharedToolKind
{
    CreateRouteGuideLine,
    StretchRouteGuideLine,
    CreateRouteSurface,
    StretchRouteSurface,
    CreateRouteV2GuideLine,
    CreateRouteV2Surface,
    StretchRouteV2GuideLine,
    StretchRouteV2Surface,
    StretchRouteV2Object,
    StretchRouteV2ObjectHdChain,
    SplitRoute,
    SplitRouteV2,
    FillRoute,
    FillRouteV2,
    PBConnect,
    InsertImageEndParts,
    InsertImageUnit,
    CircuitLayoutV2,
    Rotate,
    ConnectorRotate
}
