/*
 * Places floor support steel family instances in a Revit document, one per support placement
 * request. PlaceFloorSupports drives the work: it resolves a base level elevation and a
 * quarter-turn rotation once. Then, for each request, it computes Z from a per-floor millimetre
 * offset, maps the steel type enum to a type name, and finds and caches a matching FamilySymbol.
 * It places the instance along the rotated column row around a preview centre, writes pitch and
 * count parameters through one shared writer, and rotates the instance. Creation, activation and
 * regeneration change the document, so calls need an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling;

public sealed class FloorSupportMaterialFactory
{
    /// <summary>
    /// Model type key passed to the family name resolver; together with the fixed family label it
    /// yields the support family name used for every lookup.
    /// </summary>
    private const string SupportModelType = "SS-T";
    private const string FixedSpTypeName = "SST固定SP";
    private const string MidTypeName = "SST中間";
    private const string MixedTypeName = "SST混合";
    private readonly Document _doc;
    private readonly EpsAutoModelingFamilyNameResolver _familyNameResolver;
    /// <summary>
    /// Holds resolved symbols under a "family|type" key compared case-insensitively. It lives as
    /// long as the factory, so document changes after the first lookup of a key are not seen.
    /// </summary>
    private readonly Dictionary<string, FamilySymbol> _symbolCacheByTypeName;
    /// <summary>
    /// One writer serves every instance this factory places, so its once-only warning flag spans
    /// the whole factory lifetime.
    /// </summary>
    private readonly FloorSupportMaterialInstanceParameterWriter _parameterWriter;

    public FloorSupportMaterialFactory(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _familyNameResolver = new EpsAutoModelingFamilyNameResolver();
        _symbolCacheByTypeName = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
        _parameterWriter = new FloorSupportMaterialInstanceParameterWriter();
    }

    /// <summary>
    /// Problems are reported, not thrown. A request with an unknown floor label or an unmapped
    /// steel type is skipped silently, while a missing family type adds a warning and is skipped.
    /// When createdElementIds is given, it receives each new instance id in request order.
    /// </summary>
    public void PlaceFloorSupports(EpsAutoModelingModelingContext context, XYZ previewCenterXY, int rotationStep, ICollection<string> warnings, ICollection<ElementId>? createdElementIds = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(previewCenterXY);
        ArgumentNullException.ThrowIfNull(warnings);

        IReadOnlyList<EpsAutoModelingSupportPlacementRequest> supportRequests = context.SupportPlacementRequests;
        // With no requests or no floor offsets nothing can be placed, so this returns before any
        // document queries.
        if (supportRequests.Count == 0 || context.FloorZMmByFloor.Count == 0)
            return;

        double rotationAngleRad = ToRotationAngleRad(rotationStep);
        double baseElevationInternal = ResolveBaseFloorElevationInternal(context.BaseFloorLabel);
        Transform rotationTransform = Transform.CreateRotation(XYZ.BasisZ, rotationAngleRad);
        // The column count is needed to centre the column row on the preview point; with no
        // columns there is no row to place along.
        int columnCount = context.ColumnKeysInOrder.Count;
        if (columnCount <= 0)
            return;

        foreach (EpsAutoModelingSupportPlacementRequest request in supportRequests)
        {
            if (!TryResolveZInternal(request.FloorLabel, context.FloorZMmByFloor, baseElevationInternal, out double z))
                continue;

            string typeName = ResolveTypeName(request.SupportSteelType);
            if (typeName.Length == 0)
                continue;

            FamilySymbol? symbol = ResolveSupportSymbol(SupportModelType, typeName);
            if (symbol == null)
            {
                warnings.Add($"床支持材のタイプが見つかりません。 Family: {_familyNameResolver.Resolve(SupportModelType, "床支持鋼材")} / Type: {typeName}");
                continue;
            }

            // Revit will not place an inactive symbol, so it is activated first.
            if (!symbol.IsActive)
                ActivateSymbol(symbol);

            // XY comes from the rotated column row and Z from the floor, so the placement point
            // combines both.
            XYZ placementCenterXY = ResolveSupportCenterXY(request.MinColumnIndex, request.MaxColumnIndex, previewCenterXY, context.PitchMm, rotationTransform, columnCount);
            XYZ point = new XYZ(placementCenterXY.X, placementCenterXY.Y, z);
            FamilyInstance instance = _doc.Create.NewFamilyInstance(point, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            createdElementIds?.Add(instance.Id);
            _parameterWriter.TrySetSystemPitchMm(instance, context.PitchMm, warnings);
            _parameterWriter.TrySetSystemCount(instance, request.SystemCount, warnings);

            // The instance is created unrotated at its final point, then turned about a vertical
            // axis through that point by the same quarter-turn angle used for the offset, so
            // position and orientation agree. An angle of 0 skips the call.
            if (Math.Abs(rotationAngleRad) > 1e-9)
            {
                Line axis = Line.CreateUnbound(point, XYZ.BasisZ);
                ElementTransformUtils.RotateElement(_doc, instance.Id, axis, rotationAngleRad);
            }
        }
    }

    private void ActivateSymbol(FamilySymbol symbol)
    {
        if (symbol.IsActive)
            return;
        symbol.Activate();
        // Regenerating makes the newly activated symbol usable by the NewFamilyInstance call that
        // follows.
        _doc.Regenerate();
    }

    /// <summary>
    /// Maps any integer step to a multiple of 90 degrees. For example, step -1 gives -1 % 4 = -1,
    /// which is shifted to 3, giving 3π/2; step 5 gives π/2.
    /// </summary>
    private double ToRotationAngleRad(int rotationStep)
    {
        int normalized = rotationStep % 4;
        if (normalized < 0)
            normalized += 4;
        return normalized * (Math.PI / 2.0);
    }

    /// <summary>
    /// Enum values outside the three known ones yield an empty name, which the caller treats as a
    /// skip.
    /// </summary>
    private string ResolveTypeName(EpsAutoModelingSupportSteelType supportSteelType)
    {
        return supportSteelType switch
        {
            EpsAutoModelingSupportSteelType.FixedSp => FixedSpTypeName,
            EpsAutoModelingSupportSteelType.Mid => MidTypeName,
            EpsAutoModelingSupportSteelType.Mixed => MixedTypeName,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Lookup order: the cache; then an exact case-insensitive type name within the resolved
    /// family; then the only type if the family has just one; then the shortest type name
    /// containing the normalized requested name; then the shortest name containing each fallback
    /// token in turn.
    /// </summary>
    private FamilySymbol? ResolveSupportSymbol(string modelType, string typeName)
    {
        string familyName = _familyNameResolver.Resolve(modelType, "床支持鋼材");
        string cacheKey = $"{familyName}|{typeName}";
        if (_symbolCacheByTypeName.TryGetValue(cacheKey, out FamilySymbol? cachedSymbol))
            return cachedSymbol;

        FamilySymbol? exactMatch = null;
        var familyTypeCandidates = new List<FamilySymbol>();
        var collector = new FilteredElementCollector(_doc);
        // The loop stops at the first exact match, so the candidate list is complete only when no
        // exact match exists, and that is the only case in which it is used below.
        foreach (FamilySymbol symbol in collector.OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
        {
            if (!string.Equals(symbol.FamilyName, familyName, StringComparison.OrdinalIgnoreCase))
                continue;
            familyTypeCandidates.Add(symbol);
            if (!string.Equals(symbol.Name, typeName, StringComparison.OrdinalIgnoreCase))
                continue;
            exactMatch = symbol;
            break;
        }

        // A family with a single type gets that type whatever it is called.
        if (exactMatch == null && familyTypeCandidates.Count == 1)
            exactMatch = familyTypeCandidates[0];

        if (exactMatch == null && familyTypeCandidates.Count > 1)
        {
            string target = NormalizeForSearch(typeName);
            if (target.Length > 0)
            {
                // Ordering by name length prefers the least decorated name among several that
                // contain the target.
                exactMatch = familyTypeCandidates
                    .OrderBy(s => s.Name.Length)
                    .FirstOrDefault(s => NormalizeForSearch(s.Name).Contains(target, StringComparison.Ordinal));
            }

            if (exactMatch == null)
            {
                IReadOnlyList<string> typeTokens = BuildTypeTokens(typeName);
                foreach (string token in typeTokens)
                {
                    FamilySymbol? candidate = familyTypeCandidates
                        .OrderBy(s => s.Name.Length)
                        .FirstOrDefault(s => NormalizeForSearch(s.Name).Contains(token, StringComparison.Ordinal));
                    if (candidate == null)
                        continue;
                    exactMatch = candidate;
                    break;
                }
            }
        }

        // A miss is stored as well, so later requests for the same key return null without
        // rescanning the document.
        _symbolCacheByTypeName[cacheKey] = exactMatch!;
        return exactMatch;
    }

    /// <summary>
    /// Makes names comparable: it trims, uppercases invariantly, removes half- and full-width
    /// spaces and folds a few variant characters into one form. For example, " sst 中間 " becomes
    /// "SST中間".
    /// </summary>
    private static string NormalizeForSearch(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        return value
            .Trim()
            .ToUpperInvariant()
            .Replace(" ", string.Empty)
            .Replace("　", string.Empty)
            .Replace("Φ", "φ")
            .Replace("ϕ", "φ")
            .Replace("ﾏ", "φ")
            .Replace("Ｗ", "W");
    }

    /// <summary>
    /// The full normalized name comes first, followed by keyword tokens found in it; Distinct keeps
    /// first-seen order. For "SST混合" the list is "SST混合", "混合", "MIX", so a type name using MIX can
    /// still match.
    /// </summary>
    private static List<string> BuildTypeTokens(string typeName)
    {
        string normalized = NormalizeForSearch(typeName);
        var tokens = new List<string>();
        if (normalized.Length > 0)
            tokens.Add(normalized);

        if (normalized.Contains("固定", StringComparison.Ordinal))
            tokens.Add("固定");
        if (normalized.Contains("中間", StringComparison.Ordinal))
            tokens.Add("中間");
        if (normalized.Contains("混合", StringComparison.Ordinal) || normalized.Contains("MIX", StringComparison.Ordinal))
        {
            tokens.Add("混合");
            tokens.Add("MIX");
        }

        var deduplicated = new List<string>();
        deduplicated.AddRange(tokens.Distinct(StringComparer.Ordinal));
        return deduplicated;
    }

    /// <summary>
    /// Uses the first level whose name matches the label case-insensitively. With no label or no
    /// match it falls back to the lowest level elevation, and to 0 when the document has no levels.
    /// The result is in internal units.
    /// </summary>
    private double ResolveBaseFloorElevationInternal(string? baseFloorLabel)
    {
        if (!string.IsNullOrWhiteSpace(baseFloorLabel))
        {
            var levelCollector = new FilteredElementCollector(_doc);
            foreach (Level level in levelCollector.OfClass(typeof(Level)).Cast<Level>())
            {
                if (!string.Equals(level.Name, baseFloorLabel, StringComparison.OrdinalIgnoreCase))
                    continue;
                return level.Elevation;
            }
        }

        double minElevation = double.NaN;
        var collector = new FilteredElementCollector(_doc);
        foreach (Level level in collector.OfClass(typeof(Level)).Cast<Level>())
        {
            if (double.IsNaN(minElevation) || level.Elevation < minElevation)
                minElevation = level.Elevation;
        }

        return double.IsNaN(minElevation) ? 0.0 : minElevation;
    }

    /// <summary>
    /// Floor offsets are millimetres above the base level. For example, a base of 10.0 ft plus 3000
    /// mm gives about 10.0 + 9.843 ft. A label not in the map returns false.
    /// </summary>
    private bool TryResolveZInternal(string floorLabel, IReadOnlyDictionary<string, double> floorZMmByFloor, double baseElevationInternal, out double zInternal)
    {
        zInternal = double.NaN;
        if (!floorZMmByFloor.TryGetValue(floorLabel, out double floorZMm))
            return false;

        double floorOffsetInternal = UnitUtils.ConvertToInternalUnits(floorZMm, UnitTypeId.Millimeters);
        zInternal = baseElevationInternal + floorOffsetInternal;
        return !double.IsNaN(zInternal);
    }

    /// <summary>
    /// Offsets the centre of the covered column span from the middle of the row along local X, then
    /// rotates that offset. For example, with 4 columns, indices 0 to 1 and pitch 600, the span
    /// centre is 0.5 and the row centre 1.5, giving an offset of -600 mm. Z is returned as 0 for
    /// the caller to replace.
    /// </summary>
    private XYZ ResolveSupportCenterXY(int minColumnIndex, int maxColumnIndex, XYZ previewCenterXY, double pitchMm, Transform rotationTransform, int columnCount)
    {
        double coveredCenterIndex = (minColumnIndex + maxColumnIndex) / 2.0;
        double columnCenter = (columnCount - 1) / 2.0;
        double localXOffsetMm = (coveredCenterIndex - columnCenter) * pitchMm;
        double localXOffsetInternal = UnitUtils.ConvertToInternalUnits(localXOffsetMm, UnitTypeId.Millimeters);
        XYZ rotatedOffset = rotationTransform.OfVector(new XYZ(localXOffsetInternal, 0.0, 0.0));
        return new XYZ(previewCenterXY.X + rotatedOffset.X, previewCenterXY.Y + rotatedOffset.Y, 0.0);
    }
}
