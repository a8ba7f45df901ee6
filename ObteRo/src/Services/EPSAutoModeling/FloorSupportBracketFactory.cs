/*
 * Places floor support bracket family instances in a Revit document, one per placement request in
 * the modeling context, and then sets and checks their kind switches. For each request, the floor
 * height is added to a base level elevation. The column index becomes an offset from the preview
 * center along the rotated row. A family type is picked by wiring pattern and rated current, with
 * any type of the family as a fallback. After creation, the instance gets its system number and
 * kind switches through the two writer classes, with document regenerations in between, and is
 * finally rotated about its own vertical axis. Problems go into the caller's warnings list instead
 * of stopping the run, and document changes are made without starting a transaction, so the caller
 * must have one open.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ObteRo.Models.EPSAutoModeling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Services.EPSAutoModeling;

public sealed class FloorSupportBracketFactory
{
    /// <summary>
    /// Family model key passed to the name resolver together with 床支持 to get the family name that
    /// every type lookup here searches.
    /// </summary>
    private const string SupportModelType = "SS-T";
    /// <summary>
    /// Every exact type match must contain this token in its space-stripped type name, in addition
    /// to the wiring and current tokens.
    /// </summary>
    private const string DefaultVoltageToken = "600V";
    private readonly Document _doc;
    private readonly EpsAutoModelingFamilyNameResolver _familyNameResolver;
    /// <summary>
    /// Keyed by family|wiring|current with case-insensitive comparison; a miss is stored as null,
    /// so a type not found once is not searched again for the life of this factory, even if types
    /// are loaded later.
    /// </summary>
    private readonly Dictionary<string, FamilySymbol?> _symbolCacheByKey;
    private readonly double _zOffsetMmWhenNotFixedSp;
    private readonly FloorSupportBracketInstanceParameterWriter _parameterWriter;
    private readonly EpsAutoModelingSystemNoParameterWriter _systemNoParameterWriter;

    /// <summary>
    /// Only the document comes from the caller; the resolver and both writers are created here.
    /// </summary>
    public FloorSupportBracketFactory(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _familyNameResolver = new EpsAutoModelingFamilyNameResolver();
        _symbolCacheByKey = new Dictionary<string, FamilySymbol?>(StringComparer.OrdinalIgnoreCase);
        _zOffsetMmWhenNotFixedSp = 100.0;
        _parameterWriter = new FloorSupportBracketInstanceParameterWriter();
        _systemNoParameterWriter = new EpsAutoModelingSystemNoParameterWriter();
    }

    /// <summary>
    /// rotationStep counts quarter turns; createdElementIds, when given, receives the id of each
    /// placed instance in request order.
    /// </summary>
    public void PlaceFloorSupportBrackets(
        EpsAutoModelingModelingContext context,
        XYZ previewCenterXY,
        int rotationStep,
        ICollection<string> warnings,
        ICollection<ElementId>? createdElementIds = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(previewCenterXY);
        ArgumentNullException.ThrowIfNull(warnings);

        var requests = context.FloorSupportBracketPlacementRequests;
        // Nothing is placed and no warning is written when there are no requests or no floor
        // heights.
        if (requests.Count == 0 || context.FloorZMmByFloor.Count == 0)
        {
            return;
        }

        // The base elevation and the rotation are computed once and shared by all requests.
        var rotationAngleRad = ToRotationAngleRad(rotationStep);
        var baseFloorElevationInternal = ResolveBaseFloorElevationInternal(context.BaseFloorLabel);
        var rotationTransform = Transform.CreateRotation(XYZ.BasisZ, rotationAngleRad);

        foreach (var request in requests)
        {
            // A request whose floor label has no height entry is skipped without a warning.
            if (!TryResolveZInternal(request.FloorLabel, context.FloorZMmByFloor, baseFloorElevationInternal, out var requestedZ))
            {
                continue;
            }
            // Every kind except MidSupportMaterial is raised by 100 mm, unless the steel type is
            // FixedSp. Example: a floor Z of 3000 mm becomes 3100 mm above the base elevation.
            if (request.MarkerKind != EPSAutoModelingFloorBottomMarkerKind.MidSupportMaterial &&
                request.SupportSteelType != EpsAutoModelingSupportSteelType.FixedSp)
            {
                // Revit internal length is feet, so 100 mm becomes about 0.328 ft before it is
                // added.
                var zOffsetInternal = UnitUtils.ConvertToInternalUnits(_zOffsetMmWhenNotFixedSp, UnitTypeId.Millimeters);
                requestedZ += zOffsetInternal;
            }
            FamilySymbol? symbol;
            // Type choice falls back in two steps: first an exact type for this wiring and
            // current, then any type of the family with a warning. If the family has no type at
            // all, the request is skipped with a warning.
            if (!TryResolveSupportSymbol(SupportModelType, request.WiringPattern, request.RatedCurrent, out symbol))
            {
                var fallbackSymbol = ResolveAnySupportSymbol(SupportModelType);
                if (fallbackSymbol is null)
                {
                    warnings.Add(
                        $"床支持金具のタイプが見つからないためスキップしました。Floor: {request.FloorLabel}, Family: {_familyNameResolver.Resolve(SupportModelType, "床支持")}, {request.WiringPattern}, {request.RatedCurrent}");
                    continue;
                }

                warnings.Add(
                    $"床支持金具のタイプが見つからないためフォールバックで配置しました。Floor: {request.FloorLabel}, Family: {_familyNameResolver.Resolve(SupportModelType, "床支持")}, {request.WiringPattern}, {request.RatedCurrent}");
                symbol = fallbackSymbol;
            }

            // A type must be active before instances of it are placed; ActivateSymbol also
            // regenerates the document.
            if (symbol is not null && !symbol.IsActive)
            {
                ActivateSymbol(symbol);
            }

            var columnCount = context.ColumnKeysInOrder.Count;
            // Checked after symbol activation, so a context without columns can still activate
            // types while placing nothing.
            if (columnCount <= 0)
            {
                continue;
            }

            // The offset follows the rotated row direction, so columns stay spaced along the row
            // after the quarter-turn rotation.
            var offsetXY = BuildPitchOffsetVectorInternal(context.PitchMm, request.ColumnIndex, columnCount, rotationTransform);
            var point = new XYZ(
                previewCenterXY.X + offsetXY.X,
                previewCenterXY.Y + offsetXY.Y,
                requestedZ);

            // Placed at an absolute point whose Z is the resolved height. The symbol is non-null
            // here because both the exact path and the fallback path guarantee it.
            var instance = _doc.Create.NewFamilyInstance(point, symbol!, StructuralType.NonStructural);
            if (createdElementIds is not null)
            {
                createdElementIds.Add(instance.Id);
            }

            // Prefix shared by every warning about this instance.
            var instanceWarningContext =
                $"Floor:{request.FloorLabel}, ColumnIndex:{request.ColumnIndex}";
            // A regeneration failure is only recorded as a warning; the instance is still
            // processed.
            SafeRegenerate(warnings, instanceWarningContext);

            // A failed system number write only adds a warning; the kind switches are still
            // applied.
            if (!_systemNoParameterWriter.TryApply(instance, request.SystemName, out var systemNoWarning))
            {
                warnings.Add(
                    $"{instanceWarningContext}: 床支持金具の 系統No 反映に失敗しました。値:{request.SystemName} 理由:{systemNoWarning}");
            }

            ApplyKindParametersWithRetry(
                instance,
                request.MarkerKind,
                warnings,
                instanceWarningContext);

            // Regenerated again so the read-backs below see values after the kind writes.
            SafeRegenerate(warnings, instanceWarningContext);

            // Spring brackets get an extra read-back: the spring switch is verified, and the
            // fixed, mid and clamp switches are reported if they are still on.
            if (request.MarkerKind == EPSAutoModelingFloorBottomMarkerKind.SpringSupportMaterial)
            {
                // Only the first of these names found on the instance is read. The scan below runs
                // when that parameter is missing, not an integer, or zero.
                var springParameter = instance.LookupParameter("スプリング")
                    ?? instance.LookupParameter("スプリング支持")
                    ?? instance.LookupParameter("SP支持")
                    ?? instance.LookupParameter("SP")
                    ?? instance.LookupParameter("スプリング床支持");
                var springApplied = false;
                if (springParameter is not null && springParameter.StorageType == StorageType.Integer)
                {
                    springApplied = springParameter.AsInteger() != 0;
                }

                if (!springApplied)
                {
                    // Parameter names vary by family/shared-parameter; scan for likely候補.
                    var candidates = new[] { "スプリング", "スプリング支持", "SP支持", "SP", "スプリング床支持" };
                    // Each candidate found is recorded as name=value, or as name=? when it is not
                    // an integer, for the warning text.
                    var debug = new List<string>();
                    foreach (var name in candidates)
                    {
                        var p = instance.LookupParameter(name);
                        if (p is null) continue;
                        if (p.StorageType != StorageType.Integer)
                        {
                            debug.Add($"{name}=?");
                            continue;
                        }

                        var v = p.AsInteger();
                        debug.Add($"{name}={v}");
                        if (v != 0) springApplied = true;
                    }

                    // Type parameters live on FamilySymbol; instance lookup can silently fail.
                    var sym = instance.Symbol;
                    // Type values are prefixed with T: so they can be told apart from instance
                    // values in the same list.
                    if (sym is not null)
                    {
                        foreach (var name in candidates)
                        {
                            var p = sym.LookupParameter(name);
                            if (p is null) continue;
                            if (p.StorageType != StorageType.Integer)
                            {
                                debug.Add($"T:{name}=?");
                                continue;
                            }

                            var v = p.AsInteger();
                            debug.Add($"T:{name}={v}");
                            if (v != 0) springApplied = true;
                        }
                    }

                    if (!springApplied)
                    {
                        // When no candidate exists on either the instance or the type, the warning
                        // says (no candidates) instead of showing an empty list.
                        var hit = debug.Count == 0 ? "(no candidates)" : string.Join(", ", debug);
                        warnings.Add($"{instanceWarningContext}: スプリング支持パラメータが ON になっていません。{hit} Symbol:{symbol!.FamilyName}:{symbol.Name}");
                    }
                }

                // Log current fixed flag to confirm whether something else re-enabled it.
                var fixedParameter = instance.LookupParameter("固定");
                // These three checks only warn; they do not switch the parameter off again.
                // ReadOnly is included to show whether a write could have succeeded.
                if (fixedParameter is not null && fixedParameter.StorageType == StorageType.Integer && fixedParameter.AsInteger() != 0)
                {
                    warnings.Add($"{instanceWarningContext}: 固定が ON のままです（期待:OFF）。Value:{fixedParameter.AsInteger()} ReadOnly:{fixedParameter.IsReadOnly}");
                }

                var midParameter = instance.LookupParameter("中間");
                if (midParameter is not null && midParameter.StorageType == StorageType.Integer && midParameter.AsInteger() != 0)
                {
                    warnings.Add($"{instanceWarningContext}: 中間が ON のままです（期待:OFF）。Value:{midParameter.AsInteger()} ReadOnly:{midParameter.IsReadOnly}");
                }

                var clampParameter = instance.LookupParameter("クランプ");
                if (clampParameter is not null && clampParameter.StorageType == StorageType.Integer && clampParameter.AsInteger() != 0)
                {
                    warnings.Add($"{instanceWarningContext}: クランプが ON のままです（期待:OFF）。Value:{clampParameter.AsInteger()} ReadOnly:{clampParameter.IsReadOnly}");
                }
            }

            // A rotation step that is a multiple of four gives an angle of zero, so the instance
            // is left unrotated.
            if (Math.Abs(rotationAngleRad) <= 1e-9)
            {
                continue;
            }

            // The instance turns about a vertical line through its own insertion point, so its
            // location stays put and only its orientation follows the layout rotation already
            // applied to the offset.
            var axis = Line.CreateUnbound(point, XYZ.BasisZ);
            ElementTransformUtils.RotateElement(_doc, instance.Id, axis, rotationAngleRad);
        }
    }

    /// <summary>
    /// Catches every exception from regeneration and turns it into a warning without rethrowing, so
    /// one failing instance does not end the placement loop.
    /// </summary>
    private void SafeRegenerate(ICollection<string> warnings, string warningContext)
    {
        try
        {
            _doc.Regenerate();
        }
        catch (Exception ex)
        {
            warnings.Add($"{warningContext}: 再生成に失敗しました。{ex.Message}");
        }
    }

    /// <summary>
    /// The writer is called at most twice; after each call, the document is regenerated and the
    /// switch is read back from the instance and its type.
    /// </summary>
    private void ApplyKindParametersWithRetry(
        FamilyInstance instance,
        EPSAutoModelingFloorBottomMarkerKind markerKind,
        ICollection<string> warnings,
        string warningContext)
    {
        // First attempt may fail due to timing; apply again after regeneration.
        _parameterWriter.ApplyKindParameters(instance, markerKind, warnings, warningContext);
        SafeRegenerate(warnings, warningContext);

        // For kinds other than fixed, mid and spring, IsKindApplied returns true, so no second
        // attempt is made.
        if (IsKindApplied(instance, markerKind))
        {
            return;
        }

        _parameterWriter.ApplyKindParameters(instance, markerKind, warnings, warningContext);
        SafeRegenerate(warnings, warningContext);

        if (!IsKindApplied(instance, markerKind))
        {
            warnings.Add($"{warningContext}: 種類パラメータが最終的に反映されませんでした。");
        }
    }

    /// <summary>
    /// Reads back the switch for the given kind; a kind without a switch counts as applied.
    /// </summary>
    private bool IsKindApplied(FamilyInstance instance, EPSAutoModelingFloorBottomMarkerKind markerKind)
    {
        if (markerKind == EPSAutoModelingFloorBottomMarkerKind.FixedSupportMaterial)
        {
            return IsAnyYesNoOn(instance, new[] { "固定" });
        }

        if (markerKind == EPSAutoModelingFloorBottomMarkerKind.MidSupportMaterial)
        {
            return IsAnyYesNoOn(instance, new[] { "中間" });
        }

        if (markerKind == EPSAutoModelingFloorBottomMarkerKind.SpringSupportMaterial)
        {
            return IsAnyYesNoOn(instance, new[] { "スプリング", "スプリング支持", "SP支持", "SP", "スプリング床支持" });
        }

        return true;
    }

    /// <summary>
    /// For each name, the instance parameter is checked before the type parameter, and the first
    /// one found on returns true, so on at either level is enough.
    /// </summary>
    private bool IsAnyYesNoOn(FamilyInstance instance, IReadOnlyList<string> candidateNames)
    {
        foreach (var name in candidateNames)
        {
            if (IsYesNoOn(instance.LookupParameter(name)))
            {
                return true;
            }

            var symbol = instance.Symbol;
            if (symbol is not null && IsYesNoOn(symbol.LookupParameter(name)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any nonzero integer counts as on, which covers both 1 and -1; a missing, non-integer or
    /// unreadable parameter counts as off.
    /// </summary>
    private bool IsYesNoOn(Autodesk.Revit.DB.Parameter? parameter)
    {
        if (parameter is null || parameter.StorageType != StorageType.Integer)
        {
            return false;
        }

        try
        {
            return parameter.AsInteger() != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Activates an inactive type and regenerates at once, so a placement right after sees the
    /// activated type; an already active type is left alone.
    /// </summary>
    private void ActivateSymbol(FamilySymbol symbol)
    {
        if (symbol.IsActive)
        {
            return;
        }

        symbol.Activate();
        _doc.Regenerate();
    }

    /// <summary>
    /// The step is reduced modulo 4, with negatives wrapped into range. Example: -1 % 4 is -1, plus
    /// 4 gives 3, so 3π/2; a step of 5 gives π/2.
    /// </summary>
    private double ToRotationAngleRad(int rotationStep)
    {
        var normalized = rotationStep % 4;
        if (normalized < 0)
        {
            normalized += 4;
        }

        return (Math.PI / 2.0) * normalized;
    }

    /// <summary>
    /// Centers the row of columns on the preview point. Example: 4 columns, 200 mm pitch, index 0
    /// gives a center index of 1.5, so x = (0 - 1.5) * 200 = -300 mm, which is converted to feet
    /// and then rotated; index 3 gives +300 mm. One column, or none, gives no offset.
    /// </summary>
    private XYZ BuildPitchOffsetVectorInternal(
        double pitchMm,
        int columnIndex,
        int columnCount,
        Transform rotationTransform)
    {
        if (columnCount <= 1)
        {
            return XYZ.Zero;
        }

        var centerIndex = (columnCount - 1) / 2.0;
        var xMm = (columnIndex - centerIndex) * pitchMm;
        var xInternal = UnitUtils.ConvertToInternalUnits(xMm, UnitTypeId.Millimeters);
        var local = new XYZ(xInternal, 0.0, 0.0);
        var rotated = rotationTransform.OfVector(local);

        // Z is forced to zero so the offset never changes the height resolved from the floor.
        return new XYZ(rotated.X, rotated.Y, 0.0);
    }

    /// <summary>
    /// Searches all types of the resolved family and takes the first, in collector order, whose
    /// space-stripped name contains 600V, the wiring token and the current token, ignoring case.
    /// </summary>
    private bool TryResolveSupportSymbol(
        string modelType,
        string wiringPattern,
        string ratedCurrent,
        out FamilySymbol? symbol)
    {
        var familyName = _familyNameResolver.Resolve(modelType, "床支持");
        var cacheKey = $"{familyName}|{wiringPattern}|{ratedCurrent}";
        if (_symbolCacheByKey.TryGetValue(cacheKey, out var cachedSymbol))
        {
            symbol = cachedSymbol;
            return cachedSymbol is not null;
        }

        var familyMatched = new List<FamilySymbol>();
        familyMatched.AddRange(new FilteredElementCollector(_doc)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .Where(s => string.Equals(s.FamilyName, familyName, StringComparison.OrdinalIgnoreCase)));

        // A null or empty wiring or current gives an empty token, and every type name contains the
        // empty string, so that criterion then matches any type.
        var wiringToken = (wiringPattern ?? string.Empty).Replace(" ", "");
        var currentToken = (ratedCurrent ?? string.Empty).Replace(" ", "");
        var exact = familyMatched.FirstOrDefault(s =>
        {
            var typeName = (s.Name ?? string.Empty).Replace(" ", "");
            return typeName.Contains(DefaultVoltageToken, StringComparison.OrdinalIgnoreCase)
                && typeName.Contains(wiringToken, StringComparison.OrdinalIgnoreCase)
                && typeName.Contains(currentToken, StringComparison.OrdinalIgnoreCase);
        });

        _symbolCacheByKey[cacheKey] = exact;
        symbol = exact;
        return exact is not null;
    }

    /// <summary>
    /// Returns the first type of the family in collector order, with no voltage, wiring or current
    /// check and no caching; returns null when the family has no types in the document.
    /// </summary>
    private FamilySymbol? ResolveAnySupportSymbol(string modelType)
    {
        var familyName = _familyNameResolver.Resolve(modelType, "床支持");
        var anyMatch = new FilteredElementCollector(_doc)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .FirstOrDefault(s => string.Equals(s.FamilyName, familyName, StringComparison.OrdinalIgnoreCase));

        return anyMatch;
    }

    /// <summary>
    /// Returns an elevation in internal units. A level whose name equals the label, ignoring case,
    /// is used first; otherwise the lowest level is used, and 0 when the document has no levels.
    /// NaN marks that no level has been seen yet in the scan.
    /// </summary>
    private double ResolveBaseFloorElevationInternal(string baseFloorLabel)
    {
        if (!string.IsNullOrWhiteSpace(baseFloorLabel))
        {
            var levels = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>();
            foreach (var level in levels)
            {
                if (string.Equals(level.Name, baseFloorLabel, StringComparison.OrdinalIgnoreCase))
                {
                    return level.Elevation;
                }
            }
        }

        var levelsAll = new FilteredElementCollector(_doc)
            .OfClass(typeof(Level))
            .Cast<Level>();
        var minElevation = double.NaN;
        foreach (var level in levelsAll)
        {
            if (double.IsNaN(minElevation) || level.Elevation < minElevation)
            {
                minElevation = level.Elevation;
            }
        }

        return double.IsNaN(minElevation) ? 0.0 : minElevation;
    }

    /// <summary>
    /// Height is the base elevation plus the floor Z converted from mm. Example: a base of 10 ft
    /// and 3000 mm give about 10 + 9.843 = 19.843 ft. The label lookup uses the dictionary's own
    /// comparer, and a NaN result counts as failure.
    /// </summary>
    private bool TryResolveZInternal(
        string floorLabel,
        IReadOnlyDictionary<string, double> floorZMmByFloor,
        double baseElevationInternal,
        out double zInternal)
    {
        zInternal = double.NaN;
        if (!floorZMmByFloor.TryGetValue(floorLabel, out var zMm))
        {
            return false;
        }

        zInternal = baseElevationInternal + UnitUtils.ConvertToInternalUnits(zMm, UnitTypeId.Millimeters);
        return !double.IsNaN(zInternal);
    }
}
