/*
 * Builds one row per Revit level, from the highest elevation down, giving its storey height, the
 * offset of its matched floor slab from the level, and that slab's thickness. All levels and
 * floors are collected once. Each level is then paired with the floor whose top elevation is
 * nearest within a 1000 mm window, and near-ties are passed to the injected selector. Values that
 * cannot be derived are reported as NaN, and a missing floor is also flagged on the row.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling;

public sealed class EpsAutoModelingFloorService : IEpsAutoModelingFloorService
{
    /// <summary>
    /// Millimetre tolerances, converted to internal units on each search. Floors whose top is
    /// farther from the level than the first value are ignored, and distances within the second
    /// value of the best one count as ties.
    /// </summary>
    private const double FloorTopElevationToleranceMillimeters = 1000.0d;
    private const double FloorTopElevationTieToleranceMillimeters = 1.0d;

    private readonly Document _document;
    private readonly IEpsAutoModelingAmbiguousFloorSelector _ambiguousFloorSelector;

    public EpsAutoModelingFloorService(
        Document document,
        IEpsAutoModelingAmbiguousFloorSelector ambiguousFloorSelector)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _ambiguousFloorSelector = ambiguousFloorSelector ?? throw new ArgumentNullException(nameof(ambiguousFloorSelector));
    }

    public IReadOnlyList<EpsAutoModelingFloorRowSpec> GetRowSpecs()
    {
        var orderedLevels = new FilteredElementCollector(_document)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderByDescending(level => level.Elevation)
            .ToList();

        var floors = new FilteredElementCollector(_document)
            .OfClass(typeof(Floor))
            .Cast<Floor>()
            .ToList();

        var rows = new List<EpsAutoModelingFloorRowSpec>();

        for (var levelIndex = 0; levelIndex < orderedLevels.Count; levelIndex++)
        {
            var level = orderedLevels[levelIndex];
            var floorHeightMm = ResolveFloorHeightMillimeters(orderedLevels, levelIndex);
            var matchedFloor = FindNearestFloorByTopElevation(level, floors);
            var isNearestFloorMissing = matchedFloor is null;

            var slabThicknessMm = ResolveSlabThicknessMillimeters(matchedFloor);
            var slMm = ResolveSlMillimeters(level, matchedFloor);

            rows.Add(new EpsAutoModelingFloorRowSpec(level.Name, floorHeightMm, slMm, slabThicknessMm, isNearestFloorMissing));
        }

        return rows;
    }

    private double ResolveFloorHeightMillimeters(IReadOnlyList<Level> orderedLevels, int levelIndex)
    {
        // The first level, which is the highest, has no level above it, so its height is NaN.
        if (levelIndex <= 0 || levelIndex >= orderedLevels.Count)
        {
            return double.NaN;
        }

        var level = orderedLevels[levelIndex];
        // Because levels are sorted descending, the previous entry is the next higher level, so
        // the difference is positive for distinct elevations. For example, levels at 7000 and 3500
        // mm give 3500 mm for the lower one.
        var lowerLevel = orderedLevels[levelIndex - 1];
        var floorHeightInternalUnits = lowerLevel.Elevation - level.Elevation;
        return UnitUtils.ConvertFromInternalUnits(floorHeightInternalUnits, UnitTypeId.Millimeters);
    }

    private double ResolveSlabThicknessMillimeters(Floor? matchedFloor)
    {
        if (matchedFloor is null)
        {
            return double.NaN;
        }

        var floorType = _document.GetElement(matchedFloor.GetTypeId()) as FloorType;
        var compoundStructure = floorType?.GetCompoundStructure();
        if (compoundStructure is null)
        {
            return double.NaN;
        }

        // Thickness is the total width of the floor type's compound structure. A floor type
        // without one yields NaN.
        return UnitUtils.ConvertFromInternalUnits(compoundStructure.GetWidth(), UnitTypeId.Millimeters);
    }

    private double ResolveSlMillimeters(Level level, Floor? matchedFloor)
    {
        if (matchedFloor is null)
        {
            return double.NaN;
        }

        var topElevationInternal = TryGetFloorTopElevationInternal(matchedFloor);
        if (topElevationInternal is null)
        {
            return double.NaN;
        }

        // SL is positive when the floor top sits above the level and negative when it sits below.
        var slInternal = topElevationInternal.Value - level.Elevation;
        return UnitUtils.ConvertFromInternalUnits(slInternal, UnitTypeId.Millimeters);
    }

    private Floor? FindNearestFloorByTopElevation(Level level, IReadOnlyList<Floor> floors)
    {
        var toleranceInternal = UnitUtils.ConvertToInternalUnits(FloorTopElevationToleranceMillimeters, UnitTypeId.Millimeters);
        var tieToleranceInternal = UnitUtils.ConvertToInternalUnits(FloorTopElevationTieToleranceMillimeters, UnitTypeId.Millimeters);
        var nearestDifferenceInternal = double.MaxValue;
        var candidates = new List<Floor>();

        foreach (var floor in floors)
        {
            var topElevationInternal = TryGetFloorTopElevationInternal(floor);
            if (topElevationInternal is null)
            {
                continue;
            }

            var differenceInternal = Math.Abs(topElevationInternal.Value - level.Elevation);
            if (differenceInternal > toleranceInternal)
            {
                continue;
            }

            // A floor replaces the candidates only if it is closer by more than the tie tolerance.
            // With a 1 mm tolerance, a best of 5 mm followed by 5.5 mm adds a tie, and 4.5 mm also
            // ties while leaving the best at 5 mm. A later 3.8 mm then replaces them all.
            if (differenceInternal + tieToleranceInternal < nearestDifferenceInternal)
            {
                nearestDifferenceInternal = differenceInternal;
                candidates.Clear();
                candidates.Add(floor);
                continue;
            }

            if (Math.Abs(differenceInternal - nearestDifferenceInternal) <= tieToleranceInternal)
            {
                candidates.Add(floor);
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        if (candidates.Count == 1)
        {
            return candidates[0];
        }

        // Two or more near-equal floors are resolved by the selector rather than by list order.
        return _ambiguousFloorSelector.SelectFloor(level, candidates);
    }

    private double? TryGetFloorTopElevationInternal(Floor floor)
    {
        // Floors lacking this named parameter, or storing it as something other than a double, are
        // skipped by the nearest-floor search and would give NaN for SL.
        var topHeightParameter = floor.LookupParameter("上部の高さ");
        if (topHeightParameter is null || topHeightParameter.StorageType != StorageType.Double)
        {
            return null;
        }

        return topHeightParameter.AsDouble();
    }
}
