/*
 * Declares an attempt to connect a PB load to a target system, reporting success as a bool.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    public interface IPbConnectionValidator
    {
        bool TryApplyPbConnection(LoadModel pb, ElementId targetSystemId);

        // 指定システムのBUS仕様を取得する。
        string GetSystemBusSpec(ElementId systemId);
    }
}
