/*
 * Declares capacity and AF adjustment over system diagram rows for one selected column.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// 負荷容量とAF調整のサービスインターフェース。
    /// </summary>
    public interface IPbCapacityAfOptimizationService
    {
        /// <summary>
        /// Takes the allowed AF ratings as a read-only list. HasOptimizableTargets takes the same
        /// rows and column, so a caller can check for targets first.
        /// </summary>
        void OptimizePbCapacityAf(IEnumerable<SystemDiagramRowModel> rows, ElementId selectedColumn, IReadOnlyList<double> afRatings);
        /// <summary>
        /// 容量やAF調整で変更対象となる行が存在するかを判定する。
        /// </summary>
        bool HasOptimizableTargets(IEnumerable<SystemDiagramRowModel> rows, ElementId selectedColumn);
    }
}
