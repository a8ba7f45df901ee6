/*
 * Sets the AF of each qualifying load to a rating from the given list. A row qualifies when its
 * mark column matches the selected one and its load current is positive and not NaN.
 * HasOptimizableTargets applies the same filter to report whether any row qualifies.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class PbCapacityAfOptimizationService : IPbCapacityAfOptimizationService
    {
        public bool HasOptimizableTargets(IEnumerable<SystemDiagramRowModel> rows, ElementId selectedColumn)
        {
            return rows.Any(r => r.MarkColumnElementId == selectedColumn && r.Load is { } load && !double.IsNaN(load.LoadCurrent) && load.LoadCurrent > 0);
        }

        public void OptimizePbCapacityAf(IEnumerable<SystemDiagramRowModel> rows, ElementId selectedColumn, IReadOnlyList<double> afRatings)
        {
            foreach (var row in rows)
            {
                if (row.MarkColumnElementId != selectedColumn) continue;
                if (row.Load is not { } load) continue;

                var current = load.LoadCurrent;
                if (double.IsNaN(current) || current <= 0) continue;

                var newAf = SelectUpperRating(afRatings, current);
                // Writes only when the AF is unset or differs.
                if (double.IsNaN(load.PbCapacityAf) || load.PbCapacityAf != newAf)
                    load.SetPbCapacityAf(newAf);
            }
        }

        /// <summary>
        /// Returns the first rating in list order that is at least the current, or the last rating
        /// if none is. With ratings 50, 100, 225, a 120 A load gets 225 and a 300 A load also gets
        /// 225.
        /// </summary>
        private double SelectUpperRating(IReadOnlyList<double> afRatings, double loadCurrent)
        {
            foreach (var rating in afRatings)
            {
                if (rating >= loadCurrent) return rating;
            }
            return afRatings[afRatings.Count - 1];
        }
    }
}
