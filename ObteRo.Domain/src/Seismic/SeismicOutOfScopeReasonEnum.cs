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
    // Same values under the names other parts use.
    PiercingFloorExceeded = OutsideFirstSlabContact,
    VerticalBusductExcluded = VerticalLayout,
    OtherSystem = NotInSelectedSystem,
    OppositeLayoutEncountered = OutsideDirectionChangeJoiner,
}
