/*
 * Checks whether each bus duct has enough storey height for its fittings, and returns one
 * worst-case violation per floor and column. Branch box requests are first grouped into four
 * lookups keyed by normalized floor label and column index: highest tier, whether there are at
 * least two boxes, any reverse connection, and any Af of 400 or more. Floors are sorted by Z, and
 * each bus duct is tested against every consecutive floor pair it passes through. The lower
 * floor's lookups choose the fitting lengths. Violations are then reduced to one per floor and
 * column and sorted.
 */
using ObteRo.Models.EPSAutoModeling;
namespace ObteRo.Services.EPSAutoModeling;
/// <summary>
/// Validates, for each bus duct and each pair of consecutive floor levels it spans, that the
/// height from the lower floor level to the upper floor's slab top (upper floor Z minus its
/// slab thickness) fits the bottom fitting, the spacing between branch tiers and the top fitting.
/// </summary>
public sealed class EpsAutoModelingFloorHeightValidationService
{
    /// <summary>
    /// Fitting lengths in millimetres. The branch spacing is multiplied by the number of tiers
    /// beyond the first, while the top and bottom lengths are added once per floor.
    /// </summary>
    private const double BranchBetweenMinLengthDefaultMm = 1000.0d;
    private const double BranchBetweenMinLengthWith400AfMm = 1175.0d;
    private const double FloorTopPjMinLengthNormalMm = 350.0d;
    private const double FloorTopPjMinLengthReverseMm = 855.0d;
    private const double FloorTopPjMinLengthReverseWith400AfMm = 980.0d;
    private const double FloorBottomPjFixedLengthWhenAnySystemHasTwoBranchesMm = 1000.0d;
    private const double FloorBottomPjFixedLengthOtherwiseMm = 1500.0d;
    private const int TwoBranchThreshold = 2;

    internal IReadOnlyList<EpsAutoModelingFloorHeightViolation> FindViolations(
        EpsAutoModelingModelingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // With fewer than two floors there is no consecutive pair to measure, and with no bus
        // ducts nothing can fail, so an empty list is returned.
        if (context.FloorZMmByFloor.Count < 2 || context.BusDuctPlacementRequests.Count == 0)
        {
            return Array.Empty<EpsAutoModelingFloorHeightViolation>();
        }

        var hasTwoBranchesByFloorAndColumn = BuildHasTwoBranchesByFloorAndColumn(context);
        var hasReverseBranchByFloorAndColumn = BuildHasReverseBranchByFloorAndColumn(context);
        var maxBranchTierIndexByFloorAndColumn =
            BuildMaxBranchTierIndexByFloorAndColumn(context);
        var has400AfOrMoreByFloorAndColumn = BuildHas400AfOrMoreByFloorAndColumn(context);

        var orderedFloors = new List<KeyValuePair<string, double>>();
        // Ascending Z order makes each index and index + 1 a lower/upper pair. Labels play no part
        // in the ordering.
        orderedFloors.AddRange(context.FloorZMmByFloor.OrderBy(static pair => pair.Value));

        var violations = new List<EpsAutoModelingFloorHeightViolation>();
        foreach (var busDuct in context.BusDuctPlacementRequests)
        {
            // Taking the min and max lets a request whose bottom and top are swapped still be
            // treated as the same vertical span.
            var busBottomZ = Math.Min(busDuct.ZBottomMm, busDuct.ZTopMm);
            var busTopZ = Math.Max(busDuct.ZBottomMm, busDuct.ZTopMm);

            for (var floorLevelIndex = 0; floorLevelIndex < orderedFloors.Count - 1; floorLevelIndex++)
            {
                var floorLabel = orderedFloors[floorLevelIndex].Key.Trim();
                var comparisonFloorLabel = orderedFloors[floorLevelIndex + 1].Key.Trim();
                var lowerFloorZMm = orderedFloors[floorLevelIndex].Value;
                var upperFloorZMm = orderedFloors[floorLevelIndex + 1].Value;
                // Slab thickness is looked up by the upper floor's label. When it is absent or NaN
                // it counts as zero, so the available height becomes the full floor-to-floor
                // distance.
                var slabThicknessMm = context.SlabThicknessMmByFloor.TryGetValue(
                    comparisonFloorLabel,
                    out var storedSlabThicknessMm)
                    ? storedSlabThicknessMm
                    : 0.0d;
                if (double.IsNaN(slabThicknessMm))
                {
                    slabThicknessMm = 0.0d;
                }

                var floorTopZMm = upperFloorZMm - slabThicknessMm;

                // Skip floors entirely below the bus duct (slab top at or below bus bottom).
                if (floorTopZMm <= busBottomZ)
                {
                    continue;
                }

                // Skip floors entirely above the bus duct (lower floor level at or above bus top).
                if (lowerFloorZMm >= busTopZ)
                {
                    continue;
                }

                // Skip when the bus duct ends at or below this floor's slab top.
                const double markerTolerance = 1e-6;
                if (floorTopZMm >= busTopZ - markerTolerance)
                {
                    continue;
                }

                // The four lookups use the lower floor's normalized label, so branch boxes
                // recorded on that floor set the requirement for the span up to the next slab. A
                // floor and column with no branch boxes gets tier 0 and false for every flag.
                var normalizedFloorLabel = NormalizeFloorLabel(floorLabel);
                var maxBranchTierIndex =
                    maxBranchTierIndexByFloorAndColumn.TryGetValue(
                        (normalizedFloorLabel, busDuct.ColumnIndex),
                        out var storedMaxBranchTierIndex)
                        ? storedMaxBranchTierIndex
                        : 0;
                var hasTwoOrMoreBranchesInSameSystem =
                    hasTwoBranchesByFloorAndColumn.TryGetValue(
                        (normalizedFloorLabel, busDuct.ColumnIndex),
                        out var hasStoredTwoBranches)
                    && hasStoredTwoBranches;
                var has400AfOrMore =
                    has400AfOrMoreByFloorAndColumn.TryGetValue(
                        (normalizedFloorLabel, busDuct.ColumnIndex),
                        out var hasStored400Af)
                    && hasStored400Af;

                var branchBetweenMinLengthMm = has400AfOrMore
                    ? BranchBetweenMinLengthWith400AfMm
                    : BranchBetweenMinLengthDefaultMm;

                var hasReverseBranch =
                    hasReverseBranchByFloorAndColumn.TryGetValue(
                        (normalizedFloorLabel, busDuct.ColumnIndex),
                        out var hasStoredReverseBranch)
                    && hasStoredReverseBranch;
                // The 400 rating changes the top length only when there is a reverse connection.
                // Without one, the normal 350 mm applies whatever the rating.
                var floorTopPjMinLengthMm = hasReverseBranch
                    ? (has400AfOrMore
                        ? FloorTopPjMinLengthReverseWith400AfMm
                        : FloorTopPjMinLengthReverseMm)
                    : FloorTopPjMinLengthNormalMm;

                var floorBottomPjFixedLengthMm = hasTwoOrMoreBranchesInSameSystem
                    ? FloorBottomPjFixedLengthWhenAnySystemHasTwoBranchesMm
                    : FloorBottomPjFixedLengthOtherwiseMm;

                var availableHeightMm = floorTopZMm - lowerFloorZMm;
                // Worked example: with no branch boxes, 1500 + 1000 × max(0, 0 − 1) + 350 = 1850
                // mm. With highest tier 3, two boxes, a reverse connection and a 400 rating, 1000
                // + 1175 × 2 + 980 = 4330 mm. Tiers 0 and 1 add no spacing.
                var requiredHeightMm = floorBottomPjFixedLengthMm
                    + branchBetweenMinLengthMm * Math.Max(0, maxBranchTierIndex - 1)
                    + floorTopPjMinLengthMm;
                // The 1e-6 margin lets a height equal to the requirement, up to floating-point
                // error, count as fitting.
                if (availableHeightMm + 1e-6 >= requiredHeightMm)
                {
                    continue;
                }

                // The violation records the lower floor's trimmed label and the duct's column key,
                // whereas the lookups above were keyed by column index.
                violations.Add(new EpsAutoModelingFloorHeightViolation(
                    FloorLabel: floorLabel,
                    ColumnKey: busDuct.ColumnKey,
                    EffectiveHeightMm: availableHeightMm,
                    RequiredHeightMm: requiredHeightMm));
            }
        }

        var deduplicated = new List<EpsAutoModelingFloorHeightViolation>();
        // Several bus ducts in one column can report the same floor. Grouping on the trimmed,
        // upper-cased floor label and column key keeps only the entry with the largest shortfall
        // (required minus effective). The result is then ordered by floor label and then column
        // key, ignoring case.
        deduplicated.AddRange(
            violations
                .GroupBy(
                    violation => new
                    {
                        FloorLabelKey = violation.FloorLabel.Trim().ToUpperInvariant(),
                        ColumnKeyKey = violation.ColumnKey.Trim().ToUpperInvariant()
                    })
                .Select(group => group
                    .OrderByDescending(violation => violation.RequiredHeightMm - violation.EffectiveHeightMm)
                    .First())
                .OrderBy(violation => violation.FloorLabel, StringComparer.OrdinalIgnoreCase)
                .ThenBy(violation => violation.ColumnKey, StringComparer.OrdinalIgnoreCase));

        return deduplicated.AsReadOnly();
    }

    private Dictionary<(string FloorLabel, int ColumnIndex), int> BuildMaxBranchTierIndexByFloorAndColumn(
        EpsAutoModelingModelingContext context)
    {
        // Highest tier index among the branch boxes of each normalized floor label and column
        // index.
        return context.BranchBoxPlacementRequests
            .GroupBy(request => (FloorLabel: NormalizeFloorLabel(request.FloorLabel), request.ColumnIndex))
            .ToDictionary(
                group => group.Key,
                group => group.Select(request => request.TierIndex).DefaultIfEmpty(0).Max());
    }

    private Dictionary<(string FloorLabel, int ColumnIndex), bool> BuildHasReverseBranchByFloorAndColumn(
        EpsAutoModelingModelingContext context)
    {
        return context.BranchBoxPlacementRequests
            .GroupBy(request => (FloorLabel: NormalizeFloorLabel(request.FloorLabel), request.ColumnIndex))
            .ToDictionary(
                group => group.Key,
                group => group.Any(request => request.IsReverseConnection));
    }

    private Dictionary<(string FloorLabel, int ColumnIndex), bool> BuildHasTwoBranchesByFloorAndColumn(
        EpsAutoModelingModelingContext context)
    {
        // True when the floor and column hold at least two branch boxes in total, counted across
        // every request in the group.
        return context.BranchBoxPlacementRequests
            .GroupBy(request => (FloorLabel: NormalizeFloorLabel(request.FloorLabel), request.ColumnIndex))
            .ToDictionary(
                group => group.Key,
                group => group.Count() >= TwoBranchThreshold);
    }

    private Dictionary<(string FloorLabel, int ColumnIndex), bool> BuildHas400AfOrMoreByFloorAndColumn(
        EpsAutoModelingModelingContext context)
    {
        // True when any branch box in the group has an Af of 400 or more. This switches both the
        // branch spacing and the reverse top length to their larger values.
        return context.BranchBoxPlacementRequests
            .GroupBy(request => (FloorLabel: NormalizeFloorLabel(request.FloorLabel), request.ColumnIndex))
            .ToDictionary(
                group => group.Key,
                group => group.Any(request => request.Af >= 400));
    }

    private static string NormalizeFloorLabel(string floorLabel)
    {
        // Null or blank labels map to the empty string, so such branch boxes share one key. Other
        // labels are trimmed and upper-cased, so lookups ignore case and surrounding spaces.
        return string.IsNullOrWhiteSpace(floorLabel)
            ? string.Empty
            : floorLabel.Trim().ToUpperInvariant();
    }
}

internal sealed record EpsAutoModelingFloorHeightViolation(
    string FloorLabel,
    string ColumnKey,
    double EffectiveHeightMm,
    double RequiredHeightMm);
