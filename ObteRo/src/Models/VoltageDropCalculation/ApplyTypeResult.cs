/*
 * Holds the result of applying type names: a map from ElementId to FamilyInstance, which starts
 * empty until it is filled.
 */
using Autodesk.Revit.DB;

namespace ObteRo.Models.VoltageDropCalculation
{
    /// <summary>
    /// タイプ名設定時の結果
    /// </summary>
    public sealed class ApplyTypeResult
    {
        public Dictionary<ElementId, FamilyInstance> TerminalMap { get; init; }
            = new Dictionary<ElementId, FamilyInstance>();
    }
}
