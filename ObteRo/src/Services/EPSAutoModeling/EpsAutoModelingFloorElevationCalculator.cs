/*
 * Turns the floor rows of a table into a millimetre elevation for each physical floor label,
 * treating an earlier row as a higher floor. Atrium, footer and blank-floor rows never become
 * floors of their own. One base floor is pinned to a given elevation plus its own SlMm, and every
 * other floor is reached by walking outward from it, adding or subtracting the row-order distance
 * between neighbouring floors. That distance sums per-floor steps built from the lower floor's
 * height and the SlMm of both floors, with missing values counted as zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling
{
    public sealed class EpsAutoModelingFloorElevationCalculator
    {
        /// <summary>
        /// The base is the last physical floor in row order, placed at zero; with no physical floor
        /// rows the result is empty rather than an exception.
        /// </summary>
        public IReadOnlyDictionary<string, double> ComputeRelativeFloorZMmByFloor(
            IReadOnlyList<EPSAutoModelingRowModel> rows)
        {
            ArgumentNullException.ThrowIfNull(rows);

            var baseFloorLabel = BuildOrderedPhysicalFloorLabels(rows).LastOrDefault();
            if (string.IsNullOrWhiteSpace(baseFloorLabel))
            {
                return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }

            return ComputeFloorZMmByFloor(rows, baseFloorLabel!, 0.0);
        }

        /// <summary>
        /// The base label is matched case-insensitively but without trimming, and must name a floor
        /// with at least one non-atrium row, otherwise ArgumentException is thrown.
        /// </summary>
        public IReadOnlyDictionary<string, double> ComputeFloorZMmByFloor(
            IReadOnlyList<EPSAutoModelingRowModel> rows,
            string baseFloorLabel,
            double baseFloorZMm)
        {
            ArgumentNullException.ThrowIfNull(rows);
            if (string.IsNullOrWhiteSpace(baseFloorLabel))
            {
                throw new ArgumentException("Base floor label is required.", nameof(baseFloorLabel));
            }

            var floorHeightMmByFloor = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var firstRowIndexByFloor = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];
                if (row.IsFooterRow || string.IsNullOrWhiteSpace(row.Floor))
                {
                    continue;
                }

                var floorLabel = row.Floor.Trim();
                // A floor's position is the index of its first non-atrium row, while its SlMm
                // comes from the last non-atrium row that has one, since later rows overwrite
                // earlier entries.
                if (!row.IsAtrium && !firstRowIndexByFloor.ContainsKey(floorLabel))
                {
                    firstRowIndexByFloor[floorLabel] = rowIndex;
                }

                if (!row.IsAtrium && !double.IsNaN(row.SlMm))
                {
                    floorHeightMmByFloor[floorLabel] = row.SlMm;
                }
            }

            var orderedFloorLabels = BuildOrderedPhysicalFloorLabels(rows);
            var baseFloorIndex = orderedFloorLabels.FindIndex(floorLabel =>
                string.Equals(floorLabel, baseFloorLabel, StringComparison.OrdinalIgnoreCase));
            if (baseFloorIndex < 0)
            {
                throw new ArgumentException(
                    $"Base floor label '{baseFloorLabel}' was not found in rows.",
                    nameof(baseFloorLabel));
            }

            if (!firstRowIndexByFloor.ContainsKey(baseFloorLabel))
            {
                throw new ArgumentException(
                    $"Base floor label '{baseFloorLabel}' does not have a physical floor row.",
                    nameof(baseFloorLabel));
            }

            var floorZMmByFloor = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var baseFloorHeight = NormalizeOptionalMillimeters(
                floorHeightMmByFloor.TryGetValue(baseFloorLabel, out var baseConfiguredHeight)
                    ? baseConfiguredHeight
                    : double.NaN);
            // Example: row 0 is 2F (FloorHeightMm 4000, SlMm 50), row 1 is 1F (FloorHeightMm 3500,
            // SlMm 100), and the base is 1F at 0. Then 1F gets 0 + 100 = 100 and 2F gets 100 +
            // 3450 = 3550.
            floorZMmByFloor[baseFloorLabel] = baseFloorZMm + baseFloorHeight;

            // Floors above the base are filled from the base upward, because each adds its
            // distance to the floor just below, which must already be set; floors below are then
            // filled downward by subtracting.
            for (int index = baseFloorIndex - 1; index >= 0; index--)
            {
                var floorAbove = orderedFloorLabels[index];
                var floorBelow = orderedFloorLabels[index + 1];
                floorZMmByFloor[floorAbove] = floorZMmByFloor[floorBelow]
                    + ComputeRelativeFloorDistanceMmByRowOrder(
                        rows,
                        firstRowIndexByFloor[floorAbove],
                        firstRowIndexByFloor[floorBelow]);
            }

            for (int index = baseFloorIndex + 1; index < orderedFloorLabels.Count; index++)
            {
                var floorAbove = orderedFloorLabels[index - 1];
                var floorBelow = orderedFloorLabels[index];
                floorZMmByFloor[floorBelow] = floorZMmByFloor[floorAbove]
                    - ComputeRelativeFloorDistanceMmByRowOrder(
                        rows,
                        firstRowIndexByFloor[floorAbove],
                        firstRowIndexByFloor[floorBelow]);
            }

            return floorZMmByFloor;
        }

        public double ComputeRelativeFloorDistanceMmByRowOrder(
            IReadOnlyList<EPSAutoModelingRowModel> rows,
            int firstRowIndex,
            int secondRowIndex)
        {
            ArgumentNullException.ThrowIfNull(rows);

            if (rows.Count == 0)
            {
                return 0.0;
            }

            // Indexes are clamped into the list and may come in either order; two equal indexes,
            // or ones that clamp to the same row, give zero.
            var startIndex = Math.Max(0, Math.Min(firstRowIndex, secondRowIndex));
            var endIndex = Math.Min(rows.Count - 1, Math.Max(firstRowIndex, secondRowIndex));
            if (startIndex >= endIndex)
            {
                return 0.0;
            }

            var floorHeightMmByFloor = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var slMmByFloor = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var orderedFloorLabels = new List<string>();
            var seenFloorLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Unlike the physical floor list, atrium rows in the range count here, so an atrium
            // label lying between the two rows adds its own steps and supplies its own heights.
            for (int rowIndex = startIndex; rowIndex <= endIndex; rowIndex++)
            {
                var row = rows[rowIndex];
                if (row.IsFooterRow || string.IsNullOrWhiteSpace(row.Floor))
                {
                    continue;
                }

                var floorLabel = row.Floor.Trim();
                if (seenFloorLabels.Add(floorLabel))
                {
                    orderedFloorLabels.Add(floorLabel);
                }

                if (!double.IsNaN(row.FloorHeightMm))
                {
                    floorHeightMmByFloor[floorLabel] = row.FloorHeightMm;
                }

                if (!double.IsNaN(row.SlMm))
                {
                    slMmByFloor[floorLabel] = row.SlMm;
                }
            }

            // A range covering only one floor label has no step and gives zero.
            if (orderedFloorLabels.Count <= 1)
            {
                return 0.0;
            }

            var totalMm = 0.0;
            for (int floorIndex = 0; floorIndex < orderedFloorLabels.Count - 1; floorIndex++)
            {
                var upperFloorLabel = orderedFloorLabels[floorIndex];
                var lowerFloorLabel = orderedFloorLabels[floorIndex + 1];
                // Each step is taken as its absolute value, so a negative step still lengthens the
                // distance; for 2F above 1F in the example above it is 3500 + 50 - 100 = 3450.
                totalMm += Math.Abs(GetRelativeStepMm(upperFloorLabel, lowerFloorLabel, floorHeightMmByFloor, slMmByFloor));
            }

            return totalMm;
        }

        private static List<string> BuildOrderedPhysicalFloorLabels(
            IReadOnlyList<EPSAutoModelingRowModel> rows)
        {
            var orderedFloorLabels = new List<string>();
            var seenFloorLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                if (row.IsFooterRow || row.IsAtrium || string.IsNullOrWhiteSpace(row.Floor))
                {
                    continue;
                }

                var floorLabel = row.Floor.Trim();
                if (seenFloorLabels.Add(floorLabel))
                {
                    orderedFloorLabels.Add(floorLabel);
                }
            }

            return orderedFloorLabels;
        }

        /// <summary>
        /// Only the lower floor's FloorHeightMm enters a step, so the height of the first label in
        /// a range is never used; the SlMm difference shifts the step from the lower floor's anchor
        /// to the upper one's.
        /// </summary>
        private static double GetRelativeStepMm(
            string upperFloorLabel,
            string lowerFloorLabel,
            IReadOnlyDictionary<string, double> floorHeightMmByFloor,
            IReadOnlyDictionary<string, double> slMmByFloor)
        {
            var lowerFloorHeight = NormalizeOptionalMillimeters(
                floorHeightMmByFloor.TryGetValue(lowerFloorLabel, out var lowerConfiguredHeight)
                    ? lowerConfiguredHeight
                    : double.NaN);
            var upperAnchorOffset = NormalizeOptionalMillimeters(
                slMmByFloor.TryGetValue(upperFloorLabel, out var upperConfiguredAnchor)
                    ? upperConfiguredAnchor
                    : double.NaN);
            var lowerAnchorOffset = NormalizeOptionalMillimeters(
                slMmByFloor.TryGetValue(lowerFloorLabel, out var lowerConfiguredAnchor)
                    ? lowerConfiguredAnchor
                    : double.NaN);

            return lowerFloorHeight + upperAnchorOffset - lowerAnchorOffset;
        }

        /// <summary>
        /// NaN marks a missing value and counts as zero, so a floor without a height or SlMm adds
        /// nothing for that term.
        /// </summary>
        private static double NormalizeOptionalMillimeters(double value)
        {
            return double.IsNaN(value) ? 0.0 : value;
        }
    }
}
