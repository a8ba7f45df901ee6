/*
 * Supplies the read-only list of floor row specifications through one parameterless call.
 */
using System.Collections.Generic;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling
{
    public interface IEpsAutoModelingFloorService
    {
        IReadOnlyList<EpsAutoModelingFloorRowSpec> GetRowSpecs();
    }
}
