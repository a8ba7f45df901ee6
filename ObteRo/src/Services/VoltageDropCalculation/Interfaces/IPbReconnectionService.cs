/*
 * Declares reconnecting a load's PB and caching a family instance's old height.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    public interface IPbReconnectionService
    {
        void ApplyPbConnection(LoadModel load);

        void CacheOldHeight(FamilyInstance fi);
    }
}
