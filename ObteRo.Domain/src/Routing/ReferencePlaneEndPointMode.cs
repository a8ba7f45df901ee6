namespace ObteRo.Domain.Routing;

/// <summary>
/// End point either lies on the surface or is offset from it.
/// </summary>
public enum ReferencePlaneEndPointMode
{
    AlignToSurface,
    Offset
}
