namespace ObteRo.Domain.Seismic;

/// <summary>
/// Reasons a component is left out of seismic support placement.
/// </summary>
public enum SeismicOutOfScopeReasonEnum
{
    OutsideFirstSlabContact,
    VerticalLayout,
    NotInSelectedSystem,
    OutsideDirectionChangeJoiner,
}
