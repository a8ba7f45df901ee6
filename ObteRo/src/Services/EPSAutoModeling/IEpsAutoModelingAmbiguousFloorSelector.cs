/*
 * Declares a hook that picks one floor for a level from several candidate floors.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ObteRo.Services.EPSAutoModeling
{
    public interface IEpsAutoModelingAmbiguousFloorSelector
    {
        Floor SelectFloor(Level level, IReadOnlyList<Floor> candidateFloors);
    }
}
