namespace ObteRo.Domain.Seismic;

/// <summary>
/// Where the equipment is installed in the building.
/// </summary>
public enum InstallationLocationEnum
{
    UpperFloor,
    MiddleFloor,
    BasementOrFirstFloor,
}
