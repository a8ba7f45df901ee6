/*
 * Reads every Level in the Revit document once, at construction, into a list sorted by ascending
 * elevation. All lookups and height or length results come from that list. Elevations are in feet
 * and are converted to millimetres or metres.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;

namespace ObteRo.Services.VoltageDropCalculation;

public class FloorService : IFloorService
{
    private readonly List<FloorModel> _floors;

    public FloorService(Document doc)
    {
        List<FloorModel> list = new List<FloorModel>();
        list.AddRange((from level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            select new FloorModel
            {
                FloorName = ((Element)level).Name,
                Elevation = level.Elevation
            }).OrderBy((FloorModel f) => f.Elevation));
        _floors = list;
    }

    public FloorModel FindNearestFloorBelow(double zCoordinate)
    {
        // Because the list is ascending, the last level at or under z is the nearest one below.
        // The result is null when z is below the lowest level.
        return _floors.LastOrDefault((FloorModel f) => f.Elevation <= zCoordinate);
    }

    public List<FloorModel> GetAllFloors()
    {
        return _floors;
    }

    public double GetFloorHeightMm(FloorModel floor)
    {
        int num = _floors.FindIndex((FloorModel f) => f.FloorName == floor.FloorName);
        // Floors are matched by name, and the first match is used. An unknown floor, or the top
        // floor (which has no floor above it), gives 0.
        if (num < 0 || num >= _floors.Count - 1)
        {
            return 0.0;
        }
        return (_floors[num + 1].Elevation - _floors[num].Elevation) * RevitUnitConstants.FeetToMillimeter;
    }

    public double GetRouteLengthM(FloorModel floor, bool trIsAbove)
    {
        if (_floors.Count == 0)
        {
            return 0.0;
        }
        // When the TR is below, the route runs from the lowest level up to this floor, so a floor
        // at 30 ft with the lowest level at 0 ft gives 30 × FeetToMeter. When the TR is above, the
        // route runs from this floor to the top level.
        if (!trIsAbove)
        {
            return (floor.Elevation - _floors[0].Elevation) * RevitUnitConstants.FeetToMeter;
        }
        return (_floors[^1].Elevation - floor.Elevation) * RevitUnitConstants.FeetToMeter;
    }
}
