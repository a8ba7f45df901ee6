/*
 * Returns sets of unavailable floor elevations keyed by system ID, working from the elevations
 * passed in.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    public interface IPjAvailabilityService
    {
        Dictionary<ElementId, HashSet<double>> GetUnavailableFloorsBySystem(IEnumerable<double> floorElevations);
    }
}
