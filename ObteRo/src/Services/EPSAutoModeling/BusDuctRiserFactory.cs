/*
 * Builds vertical bus-duct risers in a Revit document, one per placement request in the modeling
 * context. For each request it resolves the family symbols, finds the riser's plan position from
 * its column offset, rotation and depth alignment, and converts its Z span from millimetres to
 * internal units. It then splits the span into segments of at most 3000 mm, at joint heights taken
 * from per-floor branch-box rules plus 2350/3000 filler splits. Along the span it creates plain or
 * DED segments, PJs at interior joints and FEJ fittings at the ends, connecting neighbours by
 * their closest connectors. Parameter values are collected as elements are created and written in
 * one pass after every request is done.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling;

/// <summary>
/// Callers must run PlaceBusDucts inside an open Revit transaction, because it creates, rotates and
/// regenerates elements. The helper objects built in the constructor all share the one document.
/// </summary>
public sealed class BusDuctRiserFactory
{
    /// <summary>
    /// Bus Duct ファクトリ
    /// ダクトの配置とコネクタ位置決め
    /// </summary>
    private const string LengthParameterName = "Length1";
    /// <summary>
    /// Passed only to the symbol resolver when it is constructed.
    /// </summary>
    private const string DefaultVoltageToken = "600V";
    /// <summary>
    /// Receives the size part of a parsed "&lt;size&gt;mm²×&lt;count&gt;" feed-in cable spec.
    /// </summary>
    private const string FeedInCableSizeParameterName = "ケーブルサイズ";
    /// <summary>
    /// Receives the count part of the same parsed cable spec.
    /// </summary>
    private const string FeedInCableCountParameterName = "使用本数";
    /// <summary>
    /// Written with the trimmed power-factor text on terminal segments and FEJ instances.
    /// </summary>
    private const string FeedInPowerFactorParameterName = "力率";
    /// <summary>
    /// Searched by name, ignoring case, among writable instance parameters; it is set only on
    /// terminal elements.
    /// </summary>
    private const string SystemTerminalParameterName = "系統端点";
    /// <summary>
    /// Longest single segment. It also serves as the long length in 2350/3000 filler splits and as
    /// the free-length target when branch-tier gaps are widened.
    /// </summary>
    private const double MaxBusDuctLengthMm = 3000.0;
    /// <summary>
    /// Handed to FeedInFactory; only that factory uses it.
    /// </summary>
    private const double MinFacingDot = 0.90;
    /// <summary>
    /// Handed to FeedInFactory as its search tolerance in millimetres.
    /// </summary>
    private const double ExistingFejSearchToleranceMm = 1.0;
    /// <summary>
    /// Minimum gap between branch tiers. The 1175 mm value below replaces it when any branch-box
    /// request in the context has Af &gt;= 400.
    /// </summary>
    private const double BranchBetweenMinLengthDefaultMm = 1000.0;
    private const double BranchBetweenMinLengthWith400AfMm = 1175.0;
    /// <summary>
    /// Minimum distance between the highest PJ and the upper slab top on a normal floor. It is also
    /// the width of the band near each slab face where no boundary or tier may sit.
    /// </summary>
    private const double FloorTopPjMinLengthNormalMm = 350.0;
    /// <summary>
    /// Top minimum used when the floor has a reverse-connection branch. The next constant replaces
    /// it when any request also has Af &gt;= 400.
    /// </summary>
    private const double FloorTopPjMinLengthReverseMm = 855.0;
    private const double FloorTopPjMinLengthReverseWith400AfMm = 980.0;
    /// <summary>
    /// Height of the first PJ above the lower slab top when some column on the floor has two or
    /// more branch boxes; otherwise the 1500 mm value below applies.
    /// </summary>
    private const double FloorBottomPjFixedLengthWhenAnySystemHasTwoBranchesMm = 1000.0;
    private const double FloorBottomPjFixedLengthOtherwiseMm = 1500.0;
    /// <summary>
    /// Widest gap between branch tiers; gaps grow from the minimum up to this value.
    /// </summary>
    private const double BranchBetweenMaxLengthMm = 1500.0;
    /// <summary>
    /// Short fixed length in the filler splits built by BuildPreferredUpperSegmentBoundaries.
    /// </summary>
    private const double NoBranchPjSpanLengthShortMm = 2350.0;
    private const double NoBranchPjSpanLengthLongMm = 3000.0;

    private readonly Document _doc;
    private readonly EpsAutoModelingFamilyNameResolver _familyNameResolver;
    private readonly BusDuctRiserSymbolResolver _symbolResolver;
    private readonly BusDuctRiserLevelResolver _levelResolver;
    private readonly BusDuctRiserConnectorService _connectorService;
    private readonly BusDuctFactory _busDuctFactory;
    private readonly PJFactory _pjFactory;
    private readonly DEDFactory _dedFactory;
    private readonly FeedInFactory _feedInFactory;
    /// <summary>
    /// These two writers are created inline and are used only during the final parameter pass.
    /// </summary>
    private readonly EpsAutoModelingSystemNoParameterWriter _systemNoParameterWriter = new();
    private readonly EpsAutoModelingRequiredInstanceParameterWriter _requiredParameterWriter = new();

    public BusDuctRiserFactory(Document doc)
    {
        // A null document throws at once, so every helper below can rely on it.
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _familyNameResolver = new EpsAutoModelingFamilyNameResolver();
        // ライザーシンボル解決
        _symbolResolver = new BusDuctRiserSymbolResolver(_doc, _familyNameResolver, DefaultVoltageToken);
        // ライザーレベル解決
        _levelResolver = new BusDuctRiserLevelResolver(_doc);
        // ライザーコネクタサービス
        _connectorService = new BusDuctRiserConnectorService(_doc);
        // The connector service and symbol resolver must exist before these factories, because
        // they receive them. The segment factories get the length parameter name to size each
        // piece.
        _busDuctFactory = new BusDuctFactory(_doc, _connectorService, LengthParameterName);
        _dedFactory = new DEDFactory(_doc, _connectorService, LengthParameterName);
        _pjFactory = new PJFactory(_doc, _symbolResolver);
        _feedInFactory = new FeedInFactory(_doc, _connectorService, MinFacingDot, ExistingFejSearchToleranceMm);
    }

    // 母線生成処理
    public IReadOnlyList<EpsAutoModelingPlacedPj> PlaceBusDucts(
        EpsAutoModelingModelingContext context,
        XYZ previewCenterXY,
        int rotationStep,
        ICollection<string> warnings,
        ICollection<ElementId>? createdElementIds = null)
    {
        // createdElementIds is optional. When given, it receives the id of every bus duct, DED,
        // FEJ and PJ that this call creates.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(previewCenterXY);
        ArgumentNullException.ThrowIfNull(warnings);

        var placedPjs = new List<EpsAutoModelingPlacedPj>();
        // Parameter writes wait here until every request has been modelled.
        // ApplyPendingInstanceAssignments then writes them all in one pass at the end.
        var pendingAssignments = new List<(FamilyInstance Instance, string SystemName, string FeedInCableSize, string PowerFactor, bool IsSystemTerminal)>();
        var requests = context.BusDuctPlacementRequests;
        // No requests means nothing is created and an empty list is returned.
        if (requests.Count == 0)
        {
            return placedPjs;
        }

        // Request Z values are millimetres in the context's frame. Each one becomes baseElevation
        // plus the converted difference from BaseFloorZMm, so with BaseFloorZMm 0 a ZBottomMm of
        // 3000 lands 3000 mm (about 9.84 ft) above the base level.
        var baseElevationInternal = _levelResolver.ResolveBaseFloorElevationInternal(context.BaseFloorLabel);
        // rotationStep counts quarter turns. The transform turns the column offset so columns line
        // up along the rotated X axis.
        var rotationAngleRad = ToRotationAngleRad(rotationStep);
        var rotationTransform = Transform.CreateRotation(XYZ.BasisZ, rotationAngleRad);
        var columnCount = context.ColumnKeysInOrder.Count;
        // Without any columns the centring offset has nothing to be based on, so nothing is
        // placed.
        if (columnCount <= 0)
        {
            return placedPjs;
        }

        var depthWarningKeys = new HashSet<string>(StringComparer.Ordinal);
        // The depth basis is computed once, over all requests, before any riser is placed, so
        // every riser aligns to the same face. depthWarningKeys keeps each parse warning from
        // repeating per request.
        var depthAlignmentBasis = ResolveDepthAlignmentBasis(requests, warnings, depthWarningKeys);

        foreach (var request in requests)
        {
            // A request whose bus-duct type cannot be resolved is reported and skipped as a whole;
            // no segments are made for it.
            if (!_symbolResolver.TryResolveBusDuctSymbol(request.ModelType, request.WiringPattern, request.RatedCurrent, out var busDuctSymbol))
            {
                var normalizedFamilyName = _symbolResolver.ResolveBusDuctFamilyName(request.ModelType);
                warnings.Add($"バスダクトタイプが見つかりません。Family: {normalizedFamilyName} / {request.WiringPattern} / {request.RatedCurrent}");
                continue;
            }

            // Revit requires an inactive symbol to be activated before instances are placed. The
            // regenerate makes the activation take effect.
            if (!busDuctSymbol.IsActive)
            {
                busDuctSymbol.Activate();
                _doc.Regenerate();
            }

            // For DED, Fejd and Fejs kinds these variables hold the resolved end-part symbol. The
            // FEJ steps further down also read them.
            FamilySymbol? bottomDedEndPartSymbol = null;
            FamilySymbol? topDedEndPartSymbol = null;
            if (request.BottomEndPartKind != EpsAutoModelingBusDuctEndPartKind.None)
            {
                // If an end-part symbol is missing, the request continues with plain segments at
                // that end, and a warning is added.
                if (_symbolResolver.TryResolveEndPartSymbol(request.ModelType, request.BottomEndPartKind, request.WiringPattern, request.RatedCurrent, out var symbol))
                {
                    bottomDedEndPartSymbol = symbol;
                    if (bottomDedEndPartSymbol is not null && !bottomDedEndPartSymbol.IsActive)
                    {
                        bottomDedEndPartSymbol.Activate();
                        _doc.Regenerate();
                    }
                }
                else
                {
                    warnings.Add($"下端部タイプが見つかりません。Kind: {request.BottomEndPartKind} / {request.WiringPattern} / {request.RatedCurrent}");
                }
            }

            if (request.TopEndPartKind != EpsAutoModelingBusDuctEndPartKind.None)
            {
                if (_symbolResolver.TryResolveEndPartSymbol(request.ModelType, request.TopEndPartKind, request.WiringPattern, request.RatedCurrent, out var symbol))
                {
                    topDedEndPartSymbol = symbol;
                    if (topDedEndPartSymbol is not null && !topDedEndPartSymbol.IsActive)
                    {
                        topDedEndPartSymbol.Activate();
                        _doc.Regenerate();
                    }
                }
                else
                {
                    warnings.Add($"上端部タイプが見つかりません。Kind: {request.TopEndPartKind} / {request.WiringPattern} / {request.RatedCurrent}");
                }
            }

            // Column offset along the riser row, converted to internal units and then rotated with
            // the whole preview.
            var centeredOffsetMm = ComputeCenteredOffsetMm(request.ColumnIndex, columnCount, context.PitchMm);
            var centeredOffsetInternal = UnitUtils.ConvertToInternalUnits(centeredOffsetMm, UnitTypeId.Millimeters);
            var localOffsetVector = rotationTransform.OfVector(new XYZ(centeredOffsetInternal, 0.0, 0.0));
            // Shifts narrower types so they share one face with the basis type; the shift is zero
            // when no basis was found.
            var rotatedDepthAlignmentOffset = BuildDepthAlignmentOffsetVectorInternal(
                depthAlignmentBasis,
                busDuctSymbol.Name,
                rotationStep,
                warnings,
                depthWarningKeys);
            // Plan position only. Each segment sets its own Z below.
            var previewCenter = new XYZ(
                previewCenterXY.X + localOffsetVector.X + rotatedDepthAlignmentOffset.X,
                previewCenterXY.Y + localOffsetVector.Y + rotatedDepthAlignmentOffset.Y,
                0.0);

            var bottomZInternal = baseElevationInternal
                                  + UnitUtils.ConvertToInternalUnits(request.ZBottomMm - context.BaseFloorZMm, UnitTypeId.Millimeters);
            var topZInternal = baseElevationInternal
                               + UnitUtils.ConvertToInternalUnits(request.ZTopMm - context.BaseFloorZMm, UnitTypeId.Millimeters);

            // NaN in either end skips the request with a warning.
            if (double.IsNaN(bottomZInternal) || double.IsNaN(topZInternal))
            {
                warnings.Add($"バスダクトのZ座標が無効です。Column: {request.ColumnKey}");
                continue;
            }

            var min = Math.Min(bottomZInternal, topZInternal);
            var max = Math.Max(bottomZInternal, topZInternal);
            var totalHeight = max - min;
            // A zero-height run is skipped without any warning.
            if (Math.Abs(totalHeight) < 1e-6)
            {
                continue;
            }

            var maxLengthInternal = UnitUtils.ConvertToInternalUnits(MaxBusDuctLengthMm, UnitTypeId.Millimeters);
            // Pipeline: required PJ heights per floor (mm), converted to internal Z, then
            // minimum-length and boundary-band rules. From these come the sorted segment
            // boundaries, running bottom to top. The helpers may throw InvalidOperationException
            // when a floor cannot fit the rules, and that aborts the whole call.
            var requiredPjPlacements = ComputeRequiredPjPlacementsByFloor(context, request, warnings);
            var jointZInternalList = BuildJointZInternalList(requiredPjPlacements, context, baseElevationInternal);
            var minimumLengthRules = BuildSegmentMinimumLengthRulesInternal(context, request, baseElevationInternal);
            var boundaryPlacementRules = BuildSegmentBoundaryPlacementRulesInternal(context, request, baseElevationInternal);
            var boundaries = BuildSegmentBoundaries(
                min,
                max,
                jointZInternalList,
                maxLengthInternal,
                minimumLengthRules,
                boundaryPlacementRules,
                request.ColumnKey);
            // The boundary list holds both ends, so N boundaries give N-1 segments; Math.Max keeps
            // at least one pass.
            var segmentCount = Math.Max(1, boundaries.Count - 1);

            // Holds the PJ placed on top of the previous segment, so the current segment's bottom
            // can be connected to it.
            FamilyInstance? pendingPj = null;
            // Segments are turned a further quarter turn beyond the preview rotation, about a
            // vertical axis through their midpoint.
            var segmentRotation = rotationAngleRad + (Math.PI / 2.0);
            for (var i = 0; i < segmentCount; i++)
            {
                var segZBottomInternal = boundaries[i];
                var segZTopInternal = boundaries[i + 1];
                var segLength = Math.Abs(segZTopInternal - segZBottomInternal);
                if (segLength < 1e-6)
                {
                    continue;
                }

                var pointBottom = new XYZ(previewCenter.X, previewCenter.Y, segZBottomInternal);
                var pointTop = new XYZ(previewCenter.X, previewCenter.Y, segZTopInternal);
                var midPoint = (pointBottom + pointTop) / 2.0;

                var symbol = busDuctSymbol;
                var useBottomDedSymbol = false;
                var useTopDedSymbol = false;
                // The first segment takes the bottom DED symbol. If one segment carries both ends,
                // the top check runs second and wins the symbol, while both flags stay true.
                if (i == 0
                    && request.BottomEndPartKind == EpsAutoModelingBusDuctEndPartKind.Ded
                    && bottomDedEndPartSymbol is not null)
                {
                    symbol = bottomDedEndPartSymbol;
                    useBottomDedSymbol = true;
                }

                if (i == segmentCount - 1
                    && request.TopEndPartKind == EpsAutoModelingBusDuctEndPartKind.Ded
                    && topDedEndPartSymbol is not null)
                {
                    symbol = topDedEndPartSymbol;
                    useTopDedSymbol = true;
                }

                // A segment that uses either DED symbol is created by the DED factory, which is
                // told which end it forms. All others are plain segments.
                var busDuct = useBottomDedSymbol || useTopDedSymbol
                    ? _dedFactory.CreateDedSegment(
                        symbol,
                        pointBottom,
                        pointTop,
                        midPoint,
                        segLength,
                        useTopDedSymbol,
                        useBottomDedSymbol)
                    : _busDuctFactory.CreateBusDuctSegment(symbol, pointBottom, pointTop, midPoint, segLength);
                // Terminal segments are the bottom or top segment when that end has no end part,
                // plus any DED segment. FEJ-ended segments are not terminal; the FEJ itself is
                // marked instead.
                var isSystemTerminalSegment = (i == 0 && request.BottomEndPartKind == EpsAutoModelingBusDuctEndPartKind.None)
                                              || (i == segmentCount - 1 && request.TopEndPartKind == EpsAutoModelingBusDuctEndPartKind.None)
                                              || useBottomDedSymbol
                                              || useTopDedSymbol;
                // The first segment takes the bottom power factor and every later one the top. A
                // single-segment riser therefore uses the bottom value.
                var powerFactor = i == 0
                    ? request.BottomPowerFactor
                    : request.TopPowerFactor;
                // Segments never carry a cable size. The power factor is recorded only when the
                // segment is terminal.
                pendingAssignments.Add((busDuct, request.SystemName, string.Empty, isSystemTerminalSegment ? powerFactor : string.Empty, isSystemTerminalSegment));
                createdElementIds?.Add(busDuct.Id);

                // Rotation is skipped when the angle is effectively zero.
                if (Math.Abs(segmentRotation) > 1e-9)
                {
                    var line = Line.CreateUnbound(midPoint, XYZ.BasisZ);
                    ElementTransformUtils.RotateElement(_doc, busDuct.Id, line, segmentRotation);
                }

                // Aligns the DED connector at the end that meets the rest of the riser. That is
                // the bottom of a top DED and the top of a bottom DED. When one segment carries
                // both DEDs, the top is used.
                if ((request.BottomEndPartKind == EpsAutoModelingBusDuctEndPartKind.Ded && symbol.Id == bottomDedEndPartSymbol?.Id)
                    || (request.TopEndPartKind == EpsAutoModelingBusDuctEndPartKind.Ded && symbol.Id == topDedEndPartSymbol?.Id))
                {
                    var dedAlignPoint = useTopDedSymbol && !useBottomDedSymbol
                        ? new XYZ(previewCenter.X, previewCenter.Y, segZBottomInternal)
                        : new XYZ(previewCenter.X, previewCenter.Y, segZTopInternal);
                    _connectorService.TryAlignClosestConnectorToPoint(
                        busDuct,
                        dedAlignPoint,
                        dedAlignPoint,
                        warnings,
                        "DED のコネクタ位置合わせに失敗しました。");
                }

                // For FEJ kinds the end-part symbol becomes a separate fitting at the bottom end
                // of the first segment. It is placed only if that end's connector is still free.
                if (i == 0
                    && (request.BottomEndPartKind == EpsAutoModelingBusDuctEndPartKind.Fejd
                        || request.BottomEndPartKind == EpsAutoModelingBusDuctEndPartKind.Fejs)
                    && bottomDedEndPartSymbol is not null)
                {
                    var bottomFeedPoint = new XYZ(previewCenter.X, previewCenter.Y, segZBottomInternal);
                    if (_connectorService.TryGetClosestConnector(busDuct, bottomFeedPoint, out var bottomBusDuctConnector))
                    {
                        if (!bottomBusDuctConnector.IsConnected)
                        {
                            var bottomFejInstance = _feedInFactory.PlaceFejAndFitToBusDuctEnd(
                                bottomFeedPoint,
                                bottomDedEndPartSymbol,
                                bottomBusDuctConnector,
                                segmentRotation,
                                warnings,
                                $"下端FEJ Column:{request.ColumnKey}",
                                false,
                                true);
                            if (bottomFejInstance is not null)
                            {
                                // The bottom FEJ carries the bottom cable size and power factor
                                // and is always marked terminal.
                                pendingAssignments.Add((bottomFejInstance, request.SystemName, request.BottomCableSize, request.BottomPowerFactor, true));
                                createdElementIds?.Add(bottomFejInstance.Id);
                            }
                        }
                    }
                    else
                    {
                        warnings.Add($"下端FEJ のバスダクト側コネクタが取得できません。Column: {request.ColumnKey}");
                    }
                }

                // Mirror of the bottom FEJ step, at the top end of the last segment.
                if (i == segmentCount - 1
                    && (request.TopEndPartKind == EpsAutoModelingBusDuctEndPartKind.Fejd
                        || request.TopEndPartKind == EpsAutoModelingBusDuctEndPartKind.Fejs)
                    && topDedEndPartSymbol is not null)
                {
                    var topFeedPoint = new XYZ(previewCenter.X, previewCenter.Y, segZTopInternal);
                    if (_connectorService.TryGetClosestConnector(busDuct, topFeedPoint, out var topBusDuctConnector))
                    {
                        if (!topBusDuctConnector.IsConnected)
                        {
                            var topFejInstance = _feedInFactory.PlaceFejAndFitToBusDuctEnd(
                                topFeedPoint,
                                topDedEndPartSymbol,
                                topBusDuctConnector,
                                segmentRotation,
                                warnings,
                                $"上端FEJ Column:{request.ColumnKey}",
                                true,
                                true);
                            if (topFejInstance is not null)
                            {
                                pendingAssignments.Add((topFejInstance, request.SystemName, request.TopCableSize, request.TopPowerFactor, true));
                                createdElementIds?.Add(topFejInstance.Id);
                            }
                        }
                    }
                    else
                    {
                        warnings.Add($"上端FEJ のバスダクト側コネクタが取得できません。Column: {request.ColumnKey}");
                    }
                }

                // Joins the PJ left by the previous pass to this segment's bottom end, then clears
                // it so it is joined only once.
                if (pendingPj is not null)
                {
                    var jointPoint = new XYZ(previewCenter.X, previewCenter.Y, segZBottomInternal);
                    _connectorService.TryConnectByClosestConnectors(
                        pendingPj,
                        busDuct,
                        jointPoint,
                        warnings,
                        "PJ→バスダクト接続に失敗しました。");
                    pendingPj = null;
                }

                // Every segment except the last gets a PJ at its top boundary. That PJ becomes the
                // joint to the next segment.
                if (i < segmentCount - 1)
                {
                    var jointPoint = new XYZ(previewCenter.X, previewCenter.Y, segZTopInternal);
                    var pj = _pjFactory.PlacePjAtJoint(
                        previewCenter,
                        segZTopInternal,
                        request.ModelType,
                        request.WiringPattern,
                        request.RatedCurrent,
                        segmentRotation,
                        warnings);
                    if (pj is not null)
                    {
                        pendingAssignments.Add((pj, request.SystemName, string.Empty, string.Empty, false));
                        // Maps the PJ back to a required placement within 1 mm. PJs that come only
                        // from length splitting get null floor and tier.
                        var placementInfo = ResolveRequiredPjPlacement(requiredPjPlacements, context, baseElevationInternal, segZTopInternal);
                        placedPjs.Add(new EpsAutoModelingPlacedPj(
                            request.ColumnIndex,
                            placementInfo?.FloorLabel,
                            placementInfo?.TierIndex,
                            pj));
                        createdElementIds?.Add(pj.Id);

                        // The PJ is joined to the segment below now and to the segment above on
                        // the next pass, through pendingPj.
                        _connectorService.TryConnectByClosestConnectors(
                            busDuct,
                            pj,
                            jointPoint,
                            warnings,
                            "バスダクト→PJ接続に失敗しました。");
                        pendingPj = pj;
                    }
                }
            }
        }

        // Runs once, after every request, so the parameter writes see the final elements.
        ApplyPendingInstanceAssignments(pendingAssignments, warnings);
        return placedPjs;
    }

    /// <summary>
    /// Writes the deferred values for each created element. Null or deleted instances are skipped,
    /// and each failed write adds a warning without stopping the rest.
    /// </summary>
    private void ApplyPendingInstanceAssignments(
        IReadOnlyList<(FamilyInstance? Instance, string SystemName, string FeedInCableSize, string PowerFactor, bool IsSystemTerminal)> assignments,
        ICollection<string> warnings)
    {
        foreach (var (instance, systemName, cableSize, powerFactor, isSystemTerminal) in assignments)
        {
            if (instance is null || !instance.IsValidObject)
            {
                continue;
            }

            // Warnings name the element as family name and element id.
            var context = $"{instance.Symbol.FamilyName}:{instance.Id.Value}";
            if (!_systemNoParameterWriter.TryApply(instance, systemName, out var reason))
            {
                warnings.Add($"{context}: 系統No 反映に失敗しました。値:{systemName} 理由:{reason}");
            }

            ApplyFeedInCableSize(instance, cableSize, warnings, context);
            ApplyFeedInPowerFactor(instance, powerFactor, warnings, context);
            ApplySystemTerminal(instance, isSystemTerminal, warnings, context);
        }
    }

    /// <summary>
    /// Empty specs are ignored, which covers every bus-duct segment and PJ. A spec that does not
    /// parse adds one warning and writes neither parameter.
    /// </summary>
    private void ApplyFeedInCableSize(
        FamilyInstance instance,
        string cableSize,
        ICollection<string> warnings,
        string warningContext)
    {
        if (string.IsNullOrWhiteSpace(cableSize))
        {
            return;
        }

        if (!TryParseFeedInCableSpec(cableSize, out var cableSizeValue, out var cableCountValue))
        {
            warnings.Add($"{warningContext}: ケーブルサイズの書式解析に失敗しました。値:{cableSize}");
            return;
        }

        // The size and the count are written independently, so one can succeed while the other
        // fails.
        if (!_requiredParameterWriter.TryApply(instance, FeedInCableSizeParameterName, cableSizeValue, out var sizeReason))
        {
            warnings.Add($"{warningContext}: {FeedInCableSizeParameterName} 反映に失敗しました。値:{cableSizeValue} 理由:{sizeReason}");
        }

        if (!_requiredParameterWriter.TryApply(instance, FeedInCableCountParameterName, cableCountValue, out var countReason))
        {
            warnings.Add($"{warningContext}: {FeedInCableCountParameterName} 反映に失敗しました。値:{cableCountValue} 理由:{countReason}");
        }
    }

    private void ApplyFeedInPowerFactor(
        FamilyInstance instance,
        string powerFactor,
        ICollection<string> warnings,
        string warningContext)
    {
        // Blank power factors are skipped; other values are written as trimmed text.
        if (string.IsNullOrWhiteSpace(powerFactor))
        {
            return;
        }

        var normalized = powerFactor.Trim();

        if (!_requiredParameterWriter.TryApply(instance, FeedInPowerFactorParameterName, normalized, out var reason))
        {
            warnings.Add($"{warningContext}: {FeedInPowerFactorParameterName} 反映に失敗しました。値:{normalized} 理由:{reason}");
        }
    }

    /// <summary>
    /// Splits a spec such as "38mm²×2" into size "38" and count "2". Whitespace is allowed around
    /// "mm²" and the separator. The separator may be '×' or a lowercase 'x', and the whole trimmed
    /// string must match.
    /// </summary>
    private bool TryParseFeedInCableSpec(
        string cableSpec,
        out string? cableSizeValue,
        out string? cableCountValue)
    {
        cableSizeValue = null;
        cableCountValue = null;
        if (string.IsNullOrWhiteSpace(cableSpec))
        {
            return false;
        }

        var trimmed = cableSpec.Trim();
        var match = System.Text.RegularExpressions.Regex.Match(
            trimmed,
            @"^(?<size>\d+)\s*mm²\s*[×x]\s*(?<count>\d+)$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return false;
        }

        cableSizeValue = match.Groups["size"].Value;
        cableCountValue = match.Groups["count"].Value;
        return true;
    }

    /// <summary>
    /// Marks an element as a system terminal; false leaves the parameter untouched.
    /// </summary>
    private void ApplySystemTerminal(
        FamilyInstance instance,
        bool isSystemTerminal,
        ICollection<string> warnings,
        string warningContext)
    {
        if (!isSystemTerminal)
        {
            return;
        }

        // Only a writable parameter that belongs to the instance itself and matches the name,
        // ignoring case, is used. The first such match wins.
        var parameter = ((Element)instance).Parameters
            .Cast<Parameter>()
            .FirstOrDefault(candidate => candidate.Element?.Id == instance.Id
                                         && !candidate.IsReadOnly
                                         && string.Equals(
                                             candidate.Definition?.Name,
                                             SystemTerminalParameterName,
                                             StringComparison.OrdinalIgnoreCase));
        if (parameter is null)
        {
            warnings.Add($"{warningContext}: {SystemTerminalParameterName} の書き込み可能なインスタンスパラメータが見つかりません。");
            return;
        }

        // Integer storage gets 1 and string storage gets "True". Any other storage type is
        // reported and left unset.
        switch (parameter.StorageType)
        {
            case StorageType.Integer:
                parameter.Set(1);
                break;
            case StorageType.String:
                parameter.Set(bool.TrueString);
                break;
            default:
                warnings.Add($"{warningContext}: {SystemTerminalParameterName} の StorageType {parameter.StorageType} は未対応です。");
                break;
        }
    }

    /// <summary>
    /// Converts each required PJ height from context millimetres to internal Z, with the same
    /// base-floor offset as the run ends, and keeps the input order.
    /// </summary>
    private List<double> BuildJointZInternalList(
        IReadOnlyList<RequiredPjPlacement> requiredPjPlacements,
        EpsAutoModelingModelingContext context,
        double baseElevationInternal)
    {
        var jointZInternalList = new List<double>();
        foreach (var placement in requiredPjPlacements)
        {
            var z = placement.ZMm;
            var jointZInternal = baseElevationInternal
                                 + UnitUtils.ConvertToInternalUnits(z - context.BaseFloorZMm, UnitTypeId.Millimeters);
            jointZInternalList.Add(jointZInternal);
        }

        return jointZInternalList;
    }

    /// <summary>
    /// Returns the PJ heights (mm) required on each floor span that the run crosses. Each span is a
    /// pair of adjacent floors in Z order, labelled by the lower floor. Tiers come from the
    /// branch-box requests. The result holds one entry per floor and tier, sorted by Z. A floor
    /// that cannot meet its minimum heights throws InvalidOperationException.
    /// </summary>
    private IReadOnlyList<RequiredPjPlacement> ComputeRequiredPjPlacementsByFloor(
        EpsAutoModelingModelingContext context,
        EpsAutoModelingBusDuctPlacementRequest request,
        ICollection<string> warnings)
    {
        var placements = new List<RequiredPjPlacement>();
        // With fewer than two floors there is no span between slabs, so no PJ is required.
        if (context.FloorZMmByFloor.Count < 2)
        {
            return placements;
        }

        var anySystemHasTwoBranchesByFloor = BuildAnySystemHasTwoBranchesByFloor(context);
        var anyReverseBranchByFloor = BuildAnyReverseBranchByFloor(context);
        var maxBranchTierByFloor = BuildMaxBranchTierIndexByFloor(context);
        // A single request with Af >= 400 anywhere in the context raises the gaps and top minimums
        // on every floor.
        var hasAfGreaterThanOrEqual400GlobalGapRule = context.BranchBoxPlacementRequests.Any(r => r.Af >= 400);
        var segmentStart = Math.Min(request.ZBottomMm, request.ZTopMm);
        var segmentEnd = Math.Max(request.ZBottomMm, request.ZTopMm);
        var sortedFloorLevels = new List<KeyValuePair<string, double>>();
        sortedFloorLevels.AddRange(context.FloorZMmByFloor.OrderBy(kv => kv.Value));

        for (var levelIndex = 0; levelIndex < sortedFloorLevels.Count - 1; levelIndex++)
        {
            var lowerFloor = sortedFloorLevels[levelIndex];
            var upperFloor = sortedFloorLevels[levelIndex + 1];
            var floorLabel = lowerFloor.Key;
            var upperFloorLabel = upperFloor.Key;
            var lowerSlabTop = lowerFloor.Value;
            var upperSlabBottom = upperFloor.Value;
            // The span top is the upper floor's Z minus its slab thickness. A missing or NaN
            // thickness counts as 0.
            var upperSlabThicknessMm = context.SlabThicknessMmByFloor.TryGetValue(upperFloorLabel, out var slabThickness)
                ? slabThickness
                : 0.0;
            if (double.IsNaN(upperSlabThicknessMm))
            {
                upperSlabThicknessMm = 0.0;
            }

            var upperSlabTopMm = upperSlabBottom - upperSlabThicknessMm;
            // Spans that lie wholly outside the run are skipped.
            if (upperSlabTopMm <= segmentStart || lowerSlabTop >= segmentEnd)
            {
                continue;
            }
            // True when this span begins at or below the run's bottom, i.e. it is the run's lowest
            // span.
            var isLowerFloorSegment = lowerSlabTop <= segmentStart + 1e-6;
            // This span contains the run's top end. PJs are required here only if the run has a
            // top end part and this column has branch boxes on this floor. All Z values in this
            // branch are millimetres.
            if (upperSlabTopMm >= segmentEnd - 1e-6)
            {
                var topMinLengthInternal = anyReverseBranchByFloor.TryGetValue(floorLabel, out var hasReverse) && hasReverse
                    ? hasAfGreaterThanOrEqual400GlobalGapRule
                        ? FloorTopPjMinLengthReverseWith400AfMm
                        : FloorTopPjMinLengthReverseMm
                    : FloorTopPjMinLengthNormalMm;
                var hasTopEndPart = request.TopEndPartKind is EpsAutoModelingBusDuctEndPartKind.Ded
                    or EpsAutoModelingBusDuctEndPartKind.Fejd
                    or EpsAutoModelingBusDuctEndPartKind.Fejs;
                if (hasTopEndPart)
                {
                    var columnBranchCountInFloor = context.BranchBoxPlacementRequests.Count(r =>
                        string.Equals(r.FloorLabel, floorLabel, StringComparison.OrdinalIgnoreCase)
                        && r.ColumnIndex == request.ColumnIndex);
                    if (columnBranchCountInFloor >= 1)
                    {
                        var minimumGap = hasAfGreaterThanOrEqual400GlobalGapRule
                            ? BranchBetweenMinLengthWith400AfMm
                            : BranchBetweenMinLengthDefaultMm;
                        // A single branch sits 1500 mm above the lower slab top, while several
                        // start at 1000 mm. Later tiers follow the gaps from
                        // BuildBranchTierGapLengthsMm.
                        var firstGap = columnBranchCountInFloor == 1
                            ? BranchBetweenMaxLengthMm
                            : BranchBetweenMinLengthDefaultMm;
                        var topDefaultZInternal = segmentEnd - topMinLengthInternal;

                        var minTopPjZInternalForNonAttachedEnd = lowerSlabTop
                                                                 + firstGap
                                                                 + minimumGap * Math.Max(0, columnBranchCountInFloor - 1);
                        var gapLengthsForTotalLift = BuildBranchTierGapLengthsMm(
                            columnBranchCountInFloor,
                            minimumGap,
                            BranchBetweenMaxLengthMm,
                            segmentEnd - minTopPjZInternalForNonAttachedEnd,
                            topDefaultZInternal - minTopPjZInternalForNonAttachedEnd);

                        for (var tierIndex = 0; tierIndex < columnBranchCountInFloor; tierIndex++)
                        {
                            // Tier height equals the first gap plus the preceding gaps. Example:
                            // two branches with no Af >= 400 give firstGap 1000 and one gap of
                            // 1000, so tiers sit 1000 and 2000 mm above the slab unless that gap
                            // is widened.
                            var jointZInternal = lowerSlabTop + firstGap;
                            for (var prev = 0; prev < tierIndex; prev++)
                            {
                                jointZInternal += gapLengthsForTotalLift[prev];
                            }

                            // Tiers within the top minimum of either slab face, or outside the
                            // run, are dropped silently.
                            var tooCloseToLower = jointZInternal < lowerSlabTop + topMinLengthInternal - 1e-6;
                            var tooCloseToUpper = jointZInternal > upperSlabTopMm - topMinLengthInternal + 1e-6;
                            if (tooCloseToLower || tooCloseToUpper)
                            {
                                continue;
                            }

                            if (jointZInternal < segmentStart + 1e-6 || jointZInternal > segmentEnd - 1e-6)
                            {
                                continue;
                            }

                            placements.Add(new RequiredPjPlacement(floorLabel, tierIndex + 1, jointZInternal));
                        }
                    }
                }
            }
            else
            {
                // Intermediate span. The tier count is the largest TierIndex of any branch request
                // on this floor, whatever its column, and is at least 1.
                var floorMaxTier = maxBranchTierByFloor.TryGetValue(floorLabel, out var maxTier) ? maxTier : 0;
                var branchTierCount = floorMaxTier <= 0 ? 1 : floorMaxTier;
                var minimumGapMm = hasAfGreaterThanOrEqual400GlobalGapRule
                    ? BranchBetweenMinLengthWith400AfMm
                    : BranchBetweenMinLengthDefaultMm;
                var hasBranchBelow = anyReverseBranchByFloor.TryGetValue(floorLabel, out var hasBranchBelowIfMoreThanTwo)
                                     && hasBranchBelowIfMoreThanTwo;
                var topMinLengthMm = hasBranchBelow
                    ? hasAfGreaterThanOrEqual400GlobalGapRule
                        ? FloorTopPjMinLengthReverseWith400AfMm
                        : FloorTopPjMinLengthReverseMm
                    : FloorTopPjMinLengthNormalMm;
                // 1000 mm when any column on this floor has two or more branch boxes, otherwise
                // 1500 mm.
                var bottomFixedLengthMm = anySystemHasTwoBranchesByFloor.TryGetValue(floorLabel, out var hasTwoBranches) && hasTwoBranches
                    ? FloorBottomPjFixedLengthWhenAnySystemHasTwoBranchesMm
                    : FloorBottomPjFixedLengthOtherwiseMm;
                var effectiveFloorHeightMm = upperSlabTopMm - lowerSlabTop;
                // Example: 3 tiers, a two-branch floor and no reverse or Af >= 400 give 1000 +
                // 1000×2 + 350 = 3350 mm. A 3000 mm effective height then throws.
                var requiredMinimumHeightMm = bottomFixedLengthMm + minimumGapMm * Math.Max(0, branchTierCount - 1) + topMinLengthMm;
                if (effectiveFloorHeightMm + 1e-6 < requiredMinimumHeightMm)
                {
                    throw new System.InvalidOperationException(
                        $"分割定義エラー: 最低必要階高を満たしません。Floor:{floorLabel} Column:{request.ColumnKey} Effective:{effectiveFloorHeightMm:0} Required:{requiredMinimumHeightMm:0}");
                }
                var bottomMinZInternal = lowerSlabTop + bottomFixedLengthMm;
                var topMaxZInternal = upperSlabTopMm - topMinLengthMm;
                // The top PJ is held below topMaxZ except on the run's lowest span when the bottom
                // end is Fejd or Fejs. In that case the last tier may rise past it and is caught
                // by the later checks.
                var needsTopAttachedPj = !(isLowerFloorSegment
                                           && request.BottomEndPartKind is EpsAutoModelingBusDuctEndPartKind.Fejd
                                               or EpsAutoModelingBusDuctEndPartKind.Fejs);

                var minLiftInternal = minimumGapMm * Math.Max(0, branchTierCount - 1);
                // feasibleTopZ is where the top tier sits with every gap at its minimum. The two
                // lengths passed on are the free span above it and the room left below topMaxZ.
                var feasibleTopZ = bottomMinZInternal + minLiftInternal;
                var gapLengthsForTotalLift = BuildBranchTierGapLengthsMm(
                    branchTierCount,
                    minimumGapMm,
                    BranchBetweenMaxLengthMm,
                    upperSlabTopMm - feasibleTopZ,
                    topMaxZInternal - feasibleTopZ);

                // With at least two tiers and a held top PJ, the widened gaps must still end at or
                // below topMaxZ, or the floor is rejected.
                if (branchTierCount >= 2 && needsTopAttachedPj)
                {
                    var minimumTopZ = bottomMinZInternal;
                    for (var idx = 0; idx < gapLengthsForTotalLift.Count; idx++)
                    {
                        minimumTopZ += gapLengthsForTotalLift[idx];
                    }

                    if (topMaxZInternal + 1e-6 < minimumTopZ)
                    {
                        throw new System.InvalidOperationException(
                            $"分割定義エラー: 最上PJから上階へ延びる最低長さを満たせません。Floor:{floorLabel} Column:{request.ColumnKey} MinTop:{minimumTopZ:0} Max:{topMaxZInternal:0}");
                    }
                }

                for (var tierIndex = 0; tierIndex < branchTierCount; tierIndex++)
                {
                    double jointZInternal;
                    // The first tier, or the only one, always sits at the bottom fixed length
                    // above the lower slab top.
                    if (branchTierCount == 1)
                    {
                        jointZInternal = bottomMinZInternal;
                    }
                    else if (tierIndex == 0)
                    {
                        jointZInternal = bottomMinZInternal;
                    }
                    else if (tierIndex == branchTierCount - 1)
                    {
                        var topAccumulatedInternal = bottomMinZInternal;
                        for (var prev = 0; prev < tierIndex; prev++)
                        {
                            topAccumulatedInternal += gapLengthsForTotalLift[prev];
                        }

                        // The last tier adds up all earlier gaps and, when held, is capped at
                        // topMaxZ.
                        jointZInternal = needsTopAttachedPj
                            ? Math.Min(topMaxZInternal, topAccumulatedInternal)
                            : topAccumulatedInternal;
                    }
                    else
                    {
                        jointZInternal = bottomMinZInternal;
                        for (var step = 0; step < tierIndex; step++)
                        {
                            jointZInternal += gapLengthsForTotalLift[step];
                        }
                    }

                    // This filter always uses the normal 350 mm band, even on reverse floors.
                    var tooCloseToLower = jointZInternal < lowerSlabTop + FloorTopPjMinLengthNormalMm - 1e-6;
                    var tooCloseToUpper = jointZInternal > upperSlabTopMm - FloorTopPjMinLengthNormalMm + 1e-6;
                    if (tooCloseToLower || tooCloseToUpper)
                    {
                        continue;
                    }

                    if (jointZInternal < segmentStart + 1e-6 || jointZInternal > segmentEnd - 1e-6)
                    {
                        continue;
                    }

                    // Only an uncapped last tier can pass topMaxZ. It is reported and dropped.
                    if (jointZInternal > topMaxZInternal + 1e-6)
                    {
                        warnings.Add(
                            $"分割定義: PJ位置が上限を超えました。Floor:{floorLabel} Column:{request.ColumnKey} PJZ:{jointZInternal:0} Max:{topMaxZInternal:0}");
                        continue;
                    }

                    placements.Add(new RequiredPjPlacement(floorLabel, tierIndex + 1, jointZInternal));
                }
            }
        }

        var deduplicated = new List<RequiredPjPlacement>();
        // If the same floor and tier appears more than once, the highest Z is kept. The survivors
        // are ordered bottom to top.
        deduplicated.AddRange(placements
            .GroupBy(placement => (placement.FloorLabel, placement.TierIndex))
            .Select(group => group
                .OrderBy(placement => placement.ZMm)
                .Last())
            .OrderBy(placement => placement.ZMm));

        return deduplicated;
    }
    /// <summary>
    /// Converts an internal joint Z back to context millimetres and returns the first required
    /// placement within 1 mm, or null.
    /// </summary>
    private RequiredPjPlacement? ResolveRequiredPjPlacement(
        IReadOnlyList<RequiredPjPlacement> requiredPjPlacements,
        EpsAutoModelingModelingContext context,
        double baseElevationInternal,
        double jointZInternal)
    {
        var jointZMm = context.BaseFloorZMm + UnitUtils.ConvertFromInternalUnits(jointZInternal - baseElevationInternal, UnitTypeId.Millimeters);
        return requiredPjPlacements.FirstOrDefault(placement => Math.Abs(placement.ZMm - jointZMm) <= 1.0);
    }

    /// <summary>
    /// Returns the pjTierCount-1 gaps between tiers. Each starts at the minimum, and the topmost
    /// gaps are widened to the maximum one by one. Only as many are widened as needed to bring the
    /// free length above the top tier down to 3000 mm, limited by the room left and the number of
    /// gaps.
    /// </summary>
    private static IReadOnlyList<double> BuildBranchTierGapLengthsMm(
        int pjTierCount,
        double minimumGapMm,
        double maximumGapMm,
        double topFreeLengthAtMinimumMm,
        double availableTopLiftMm)
    {
        if (pjTierCount <= 1)
        {
            return Array.Empty<double>();
        }

        var gapCount = pjTierCount - 1;
        var gaps = new double[gapCount];
        for (var i = 0; i < gapCount; i++)
        {
            gaps[i] = minimumGapMm;
        }

        var extraMax = maximumGapMm - minimumGapMm;
        // When the maximum is not above the minimum, no widening is possible.
        if (extraMax <= 1e-6)
        {
            return gaps;
        }

        // Each widening removes extraMax from the free length. Example: 2 tiers, min 1000, max
        // 1500, free 4500, room 4150 gives ceil(1500/500) = 3 needed and floor(4150/500) = 8
        // possible. The single gap caps the count at 1, so the result is [1500].
        var requiredLiftsForTopFreeLen = (int)Math.Ceiling(Math.Max(0.0, topFreeLengthAtMinimumMm - MaxBusDuctLengthMm) / extraMax);
        var liftableByResidual = (int)Math.Floor(Math.Max(0.0, availableTopLiftMm) / extraMax + 1e-6);
        var liftCount = Math.Min(gapCount, Math.Min(requiredLiftsForTopFreeLen, liftableByResidual));
        for (var i = 0; i < liftCount; i++)
        {
            var gapIndex = gapCount - 1 - i;
            gaps[gapIndex] = maximumGapMm;
        }

        return gaps;
    }

    /// <summary>
    /// Largest TierIndex per floor label, with labels compared ignoring case.
    /// </summary>
    private Dictionary<string, int> BuildMaxBranchTierIndexByFloor(EpsAutoModelingModelingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        return context.BranchBoxPlacementRequests
            .GroupBy(
                request => request.FloorLabel,
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Select(request => request.TierIndex).DefaultIfEmpty(0).Max(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for a floor when any of its branch requests is a reverse connection. Keys are trimmed
    /// and compared ignoring case.
    /// </summary>
    private Dictionary<string, bool> BuildAnyReverseBranchByFloor(
        EpsAutoModelingModelingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        return context.BranchBoxPlacementRequests
            .GroupBy(
                request => request.FloorLabel,
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key.Trim(),
                group => group.Any(request => request.IsReverseConnection),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for a floor when any one column on it has two or more branch requests. Once true, a
    /// floor is not reset by later columns.
    /// </summary>
    private Dictionary<string, bool> BuildAnySystemHasTwoBranchesByFloor(
        EpsAutoModelingModelingContext context)
    {
        var anySystemHasTwoBranchesByFloor = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Grouping compares floor labels exactly, while the result dictionary ignores case.
        foreach (var branchGroup in context.BranchBoxPlacementRequests
                     .GroupBy(r => (r.FloorLabel, r.ColumnIndex))
                     .ToDictionary(g => g.Key, g => g.Count()))
        {
            if (branchGroup.Value >= 2)
            {
                anySystemHasTwoBranchesByFloor[branchGroup.Key.FloorLabel] = true;
            }
            else if (!anySystemHasTwoBranchesByFloor.ContainsKey(branchGroup.Key.FloorLabel))
            {
                anySystemHasTwoBranchesByFloor[branchGroup.Key.FloorLabel] = false;
            }
        }

        return anySystemHasTwoBranchesByFloor;
    }

    /// <summary>
    /// Builds ascending internal-Z boundaries from the run's bottom to its top. Each interval up to
    /// the next joint, or up to the run top, is kept whole when it is at most the maximum length.
    /// Otherwise it is filled with 2350/3000 splits laid down from its upper end. May throw through
    /// BuildPreferredUpperSegmentBoundaries.
    /// </summary>
    private List<double> BuildSegmentBoundaries(
        double zStartInternal,
        double zEndInternal,
        IReadOnlyList<double> jointZInternalList,
        double maxLengthInternal,
        IReadOnlyList<SegmentMinimumLengthRule> minimumLengthRules,
        IReadOnlyList<SegmentBoundaryPlacementRule> boundaryPlacementRules,
        string columnKey)
    {
        var boundaries = new List<double>();
        var start = Math.Min(zStartInternal, zEndInternal);
        var end = Math.Max(zStartInternal, zEndInternal);
        boundaries.Add(start);

        var jointZInternalListInRange = new List<double>();
        // Only joints strictly inside the run are used. Distinct removes exact duplicates only;
        // near-equal values are merged at the end.
        jointZInternalListInRange.AddRange(jointZInternalList
            .Where(z => z > start + 1e-6 && z < end - 1e-6)
            .Distinct()
            .OrderBy(z => z));

        var orderedZInternalList = new List<double>();
        orderedZInternalList.AddRange(jointZInternalListInRange);
        orderedZInternalList.Add(end);

        var shortLengthInternal = UnitUtils.ConvertToInternalUnits(NoBranchPjSpanLengthShortMm, UnitTypeId.Millimeters);
        var longLengthInternal = UnitUtils.ConvertToInternalUnits(MaxBusDuctLengthMm, UnitTypeId.Millimeters);
        var current = start;

        foreach (var orderedZInternal in orderedZInternalList)
        {
            var targetSegmentLengthInternal = orderedZInternal - current;
            if (targetSegmentLengthInternal <= maxLengthInternal + 1e-6)
            {
                boundaries.Add(orderedZInternal);
                current = orderedZInternal;
                continue;
            }

            var minimumLengthRule = ResolveSegmentMinimumLengthRule(minimumLengthRules, orderedZInternal);
            var preferredBoundaries = BuildPreferredUpperSegmentBoundaries(
                current,
                orderedZInternal,
                maxLengthInternal,
                shortLengthInternal,
                longLengthInternal,
                minimumLengthRule,
                boundaryPlacementRules,
                columnKey);

            // The filler boundaries come back top-down, so they are reversed to keep the list
            // ascending.
            preferredBoundaries.Reverse();
            boundaries.AddRange(preferredBoundaries);
            boundaries.Add(orderedZInternal);
            current = orderedZInternal;
        }

        // Drops any boundary within 1e-6 of the one before it, so no zero-length segment is
        // produced.
        var distinctBoundaries = new List<double>();
        foreach (var value in boundaries)
        {
            if (distinctBoundaries.Count == 0)
            {
                distinctBoundaries.Add(value);
                continue;
            }

            var last = distinctBoundaries[distinctBoundaries.Count - 1];
            if (Math.Abs(last - value) > 1e-6)
            {
                distinctBoundaries.Add(value);
            }
        }

        return distinctBoundaries;
    }

    /// <summary>
    /// Searches for fixed segments laid down from target, topmost first, that leave a bottom
    /// remainder above zero and at most the maximum length. Each boundary must sit inside some
    /// floor's allowed band. The top piece must satisfy the minimum-length rule for target when one
    /// exists. Fewer pieces are tried first, and for each count fewer long pieces.
    /// </summary>
    private List<double> BuildPreferredUpperSegmentBoundaries(
        double start,
        double target,
        double maxLengthInternal,
        double shortInternal,
        double longInternal,
        SegmentMinimumLengthRule? minimumLengthRule,
        IReadOnlyList<SegmentBoundaryPlacementRule> boundaryPlacementRules,
        string columnKey)
    {
        var segmentLength = target - start;
        if (segmentLength <= maxLengthInternal + 1e-6)
        {
            return new List<double>();
        }

        // Example: a 7000 mm interval fails with one piece (remainders 4650 and 4000 exceed 3000).
        // Two 2350 pieces leave 2300, so if the bands allow, the boundaries are 4650 and 2300
        // above start.
        var shortMaxCount = (int)Math.Ceiling(segmentLength / shortInternal);
        for (var upperFixedSegmentCount = 1; upperFixedSegmentCount <= shortMaxCount; upperFixedSegmentCount++)
        {
            for (var longSegmentCount = 0; longSegmentCount <= upperFixedSegmentCount; longSegmentCount++)
            {
                var upperFixedSegmentLengths = BuildUpperFixedSegmentLengths(upperFixedSegmentCount, longSegmentCount, shortInternal, longInternal);
                var remainder = segmentLength - upperFixedSegmentLengths.Sum();
                if (remainder <= 1e-6 || remainder > maxLengthInternal + 1e-6)
                {
                    continue;
                }

                // The first length is the topmost piece, the one ending at target.
                if (!IsValidTopSegmentLength(upperFixedSegmentLengths[0], minimumLengthRule))
                {
                    continue;
                }

                var boundaries = new List<double>();
                var upperFixedTarget = target;
                var isValidBoundaries = true;
                foreach (var upperFixedLength in upperFixedSegmentLengths)
                {
                    upperFixedTarget -= upperFixedLength;
                    // With an empty rule list every candidate fails here.
                    if (upperFixedTarget <= start + 1e-6 || !IsValidBoundaryPlacement(upperFixedTarget, boundaryPlacementRules))
                    {
                        isValidBoundaries = false;
                        break;
                    }

                    boundaries.Add(upperFixedTarget);
                }

                if (isValidBoundaries)
                {
                    return boundaries;
                }
            }
        }

        // No split worked. The error names the minimum-length rule when one applied, and otherwise
        // the 350 mm band.
        if (minimumLengthRule is not null)
        {
            var requiredMinimumTopSegmentLengthMm = UnitUtils.ConvertFromInternalUnits(
                minimumLengthRule.MinimumTopSegmentLengthInternal,
                UnitTypeId.Millimeters);
            throw new System.InvalidOperationException(
                $"分割定義エラー: 最低長さ条件を満たす 2350/3000 分割を作成できません。Floor:{minimumLengthRule.FloorLabel} Column:{columnKey} Required:{requiredMinimumTopSegmentLengthMm:0}");
        }

        throw new System.InvalidOperationException(
            "分割定義エラー: 2350/3000 分割境界が床から350mmの禁止帯に入るため、PJを配置できません。Column:" + columnKey);
    }


    /// <summary>
    /// The first longSegmentCount entries are long and the rest short, listed topmost first; for
    /// example (3, 1) gives [3000, 2350, 2350].
    /// </summary>
    private List<double> BuildUpperFixedSegmentLengths(
        int upperFixedSegmentCount,
        int longSegmentCount,
        double shortInternal,
        double longInternal)
    {
        var lengths = new List<double>();
        for (var i = 0; i < upperFixedSegmentCount; i++)
        {
            lengths.Add(i < longSegmentCount ? longInternal : shortInternal);
        }

        return lengths;
    }

    /// <summary>
    /// One band per floor span the run crosses, from 350 mm above the lower slab top to 350 mm
    /// below the upper slab top. The bands are converted to internal Z. A span too short for a band
    /// adds no rule.
    /// </summary>
    private IReadOnlyList<SegmentBoundaryPlacementRule> BuildSegmentBoundaryPlacementRulesInternal(
        EpsAutoModelingModelingContext context,
        EpsAutoModelingBusDuctPlacementRequest request,
        double baseElevationInternal)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(request);

        var rules = new List<SegmentBoundaryPlacementRule>();
        var segmentStart = Math.Min(request.ZBottomMm, request.ZTopMm);
        var segmentEnd = Math.Max(request.ZBottomMm, request.ZTopMm);
        var sortedFloorLevels = new List<KeyValuePair<string, double>>();
        sortedFloorLevels.AddRange(context.FloorZMmByFloor.OrderBy(kv => kv.Value));

        for (var levelIndex = 0; levelIndex < sortedFloorLevels.Count - 1; levelIndex++)
        {
            var lowerFloor = sortedFloorLevels[levelIndex];
            var upperFloor = sortedFloorLevels[levelIndex + 1];
            var floorLabel = lowerFloor.Key;
            var upperFloorLabel = upperFloor.Key;
            var lowerSlabTop = lowerFloor.Value;
            var upperSlabBottom = upperFloor.Value;
            var upperSlabThicknessMm = context.SlabThicknessMmByFloor.TryGetValue(upperFloorLabel, out var slabThickness)
                ? slabThickness
                : 0.0;
            if (double.IsNaN(upperSlabThicknessMm))
            {
                upperSlabThicknessMm = 0.0;
            }

            var upperSlabTopMm = upperSlabBottom - upperSlabThicknessMm;
            if (upperSlabTopMm <= segmentStart + 1e-6 || lowerSlabTop >= segmentEnd - 1e-6)
            {
                continue;
            }

            var minAllowedMm = lowerSlabTop + FloorTopPjMinLengthNormalMm;
            var maxAllowedMm = upperSlabTopMm - FloorTopPjMinLengthNormalMm;
            if (maxAllowedMm <= minAllowedMm + 1e-6)
            {
                continue;
            }

            var minAllowedZInternal = baseElevationInternal
                                      + UnitUtils.ConvertToInternalUnits(minAllowedMm - context.BaseFloorZMm, UnitTypeId.Millimeters);
            var maxAllowedZInternal = baseElevationInternal
                                      + UnitUtils.ConvertToInternalUnits(maxAllowedMm - context.BaseFloorZMm, UnitTypeId.Millimeters);
            rules.Add(new SegmentBoundaryPlacementRule(minAllowedZInternal, maxAllowedZInternal, floorLabel));
        }

        return rules;
    }

    /// <summary>
    /// For each upper slab top strictly inside the run, the segment ending at the first PJ tier of
    /// the upper floor (upper floor Z + bottom fixed length) must be at least
    /// top minimum + slab thickness + bottom fixed length. Example: normal top 350, slab 200, no
    /// column with two boxes on the upper floor: 350 + 200 + 1500 = 2050 mm. The reverse flag is
    /// read from the lower floor and the two-branch flag from the upper floor.
    /// </summary>
    private IReadOnlyList<SegmentMinimumLengthRule> BuildSegmentMinimumLengthRulesInternal(
        EpsAutoModelingModelingContext context,
        EpsAutoModelingBusDuctPlacementRequest request,
        double baseElevationInternal)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(request);

        var rules = new List<SegmentMinimumLengthRule>();
        var anySystemHasTwoBranchesByFloor = BuildAnySystemHasTwoBranchesByFloor(context);
        var anyReverseBranchByFloor = BuildAnyReverseBranchByFloor(context);
        var hasAfGreaterThanOrEqual400GlobalGapRule = context.BranchBoxPlacementRequests.Any(r => r.Af >= 400);
        var segmentStart = Math.Min(request.ZBottomMm, request.ZTopMm);
        var segmentEnd = Math.Max(request.ZBottomMm, request.ZTopMm);
        var sortedFloorLevels = new List<KeyValuePair<string, double>>();
        sortedFloorLevels.AddRange(context.FloorZMmByFloor.OrderBy(kv => kv.Value));

        for (var levelIndex = 0; levelIndex < sortedFloorLevels.Count - 1; levelIndex++)
        {
            var lowerFloor = sortedFloorLevels[levelIndex];
            var upperFloor = sortedFloorLevels[levelIndex + 1];
            var floorLabel = lowerFloor.Key;
            var upperFloorLabel = upperFloor.Key;
            var upperSlabBottom = upperFloor.Value;
            var upperSlabThicknessMm = context.SlabThicknessMmByFloor.TryGetValue(upperFloorLabel, out var slabThickness)
                ? slabThickness
                : 0.0;
            if (double.IsNaN(upperSlabThicknessMm))
            {
                upperSlabThicknessMm = 0.0;
            }

            var upperSlabTopMm = upperSlabBottom - upperSlabThicknessMm;
            // A rule takes effect only when its boundary Z equals a joint exactly, since
            // ResolveSegmentMinimumLengthRule matches within 1e-6.
            if (upperSlabTopMm <= segmentStart + 1e-6 || upperSlabTopMm >= segmentEnd - 1e-6)
            {
                continue;
            }

            var topMinLengthMm = anyReverseBranchByFloor.TryGetValue(floorLabel, out var hasReverse) && hasReverse
                ? hasAfGreaterThanOrEqual400GlobalGapRule
                    ? FloorTopPjMinLengthReverseWith400AfMm
                    : FloorTopPjMinLengthReverseMm
                : FloorTopPjMinLengthNormalMm;
            var bottomFixedLengthMm = anySystemHasTwoBranchesByFloor.TryGetValue(upperFloorLabel, out var hasTwoBranchesUpper) && hasTwoBranchesUpper
                ? FloorBottomPjFixedLengthWhenAnySystemHasTwoBranchesMm
                : FloorBottomPjFixedLengthOtherwiseMm;
            var minimumTopLengthMm = topMinLengthMm + upperSlabThicknessMm + bottomFixedLengthMm;
            var boundaryZInternal = baseElevationInternal
                                    + UnitUtils.ConvertToInternalUnits(upperSlabBottom + bottomFixedLengthMm - context.BaseFloorZMm, UnitTypeId.Millimeters);
            var minimumTopSegmentLengthInternal = UnitUtils.ConvertToInternalUnits(minimumTopLengthMm, UnitTypeId.Millimeters);
            rules.Add(new SegmentMinimumLengthRule(boundaryZInternal, minimumTopSegmentLengthInternal, floorLabel));
        }

        return rules;
    }

    /// <summary>
    /// Finds the rule whose target matches the given Z within 1e-6, or returns null.
    /// </summary>
    private static SegmentMinimumLengthRule? ResolveSegmentMinimumLengthRule(
        IReadOnlyList<SegmentMinimumLengthRule> minimumLengthRules,
        double targetZInternal)
    {
        foreach (var rule in minimumLengthRules)
        {
            if (Math.Abs(rule.TargetZInternal - targetZInternal) <= 1e-6)
            {
                return rule;
            }
        }

        return null;
    }

    /// <summary>
    /// With no rule any length passes; otherwise the piece must reach the rule's minimum, within
    /// 1e-6.
    /// </summary>
    private static bool IsValidTopSegmentLength(
        double topSegmentLengthInternal,
        SegmentMinimumLengthRule? minimumLengthRule)
    {
        if (minimumLengthRule is null)
        {
            return true;
        }

        return topSegmentLengthInternal + 1e-6 >= minimumLengthRule.MinimumTopSegmentLengthInternal;
    }


    /// <summary>
    /// True when the Z lies inside any band, ends included with a 1e-6 allowance. False when there
    /// are no bands.
    /// </summary>
    private static bool IsValidBoundaryPlacement(
        double boundaryZInternal,
        IReadOnlyList<SegmentBoundaryPlacementRule> boundaryPlacementRules)
    {
        foreach (var rule in boundaryPlacementRules)
        {
            if (boundaryZInternal + 1e-6 < rule.MinAllowedZInternal)
            {
                continue;
            }

            if (boundaryZInternal - 1e-6 > rule.MaxAllowedZInternal)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Centres the column row on the preview point. Example: 3 columns at 500 mm pitch put indices
    /// 0, 1 and 2 at -500, 0 and 500 mm.
    /// </summary>
    private double ComputeCenteredOffsetMm(int columnIndex, int columnCount, double pitchMm)
    {
        var center = (columnCount - 1) / 2.0;
        return (columnIndex - center) * pitchMm;
    }

    /// <summary>
    /// The reference type that the other risers align their depth to.
    /// </summary>
    private sealed record DepthAlignmentBasis(int RatedCurrentAmpere, double DepthMm);

    /// <summary>
    /// A minimum length for the piece ending at TargetZInternal, checked on the topmost filler
    /// piece.
    /// </summary>
    private sealed record SegmentMinimumLengthRule(
        double TargetZInternal,
        double MinimumTopSegmentLengthInternal,
        string FloorLabel);

    /// <summary>
    /// Allowed Z band for filler boundaries within one floor span.
    /// </summary>
    private sealed record SegmentBoundaryPlacementRule(
        double MinAllowedZInternal,
        double MaxAllowedZInternal,
        string FloorLabel);

    /// <summary>
    /// ZMm is in context millimetres and TierIndex counts from 1.
    /// </summary>
    private sealed record RequiredPjPlacement(
        string FloorLabel,
        int TierIndex,
        double ZMm);

    /// <summary>
    /// Picks the request with the highest numeric rated current, breaking ties by the larger depth
    /// read from the type name. Requests whose symbol, current or depth cannot be resolved are
    /// skipped, and each distinct problem is warned about once. Returns null when none qualify.
    /// </summary>
    private DepthAlignmentBasis? ResolveDepthAlignmentBasis(
        IReadOnlyList<EpsAutoModelingBusDuctPlacementRequest> requests,
        ICollection<string> warnings,
        ISet<string> warningKeys)
    {
        DepthAlignmentBasis? basis = null;
        foreach (var request in requests)
        {
            if (!_symbolResolver.TryResolveBusDuctSymbol(
                    request.ModelType,
                    request.WiringPattern,
                    request.RatedCurrent,
                    out var symbol)
                || symbol is null)
            {
                continue;
            }

            if (!TryParseRatedCurrentAmpere(request.RatedCurrent, out var ratedCurrentAmpere))
            {
                AddDepthAlignmentWarningOnce(
                    warnings,
                    warningKeys,
                    $"rated-current:{request.ModelType}:{request.WiringPattern}:{request.RatedCurrent}",
                    $"揃え面補正: 定格電流を数値化できません。ModelType:{request.ModelType} Wiring:{request.WiringPattern} RatedCurrent:{request.RatedCurrent}");
                continue;
            }

            if (!TryParseDepthMmFromSymbolName(symbol.Name, out var depthMm))
            {
                AddDepthAlignmentWarningOnce(
                    warnings,
                    warningKeys,
                    $"symbol-depth:{symbol.Name}",
                    $"揃え面補正: 型名末尾の寸法トークンから奥行寸法を解析できません。Type:{symbol.Name}");
                continue;
            }

            if (basis is null
                || ratedCurrentAmpere > basis.RatedCurrentAmpere
                || (ratedCurrentAmpere == basis.RatedCurrentAmpere && depthMm > basis.DepthMm))
            {
                basis = new DepthAlignmentBasis(ratedCurrentAmpere, depthMm);
            }
        }

        return basis;
    }

    /// <summary>
    /// Moves a riser by half the depth difference along the preview face normal. Example: basis
    /// 200, current 150 gives 25 mm. The faces then sit at -50 and +100 around the old centre,
    /// matching the basis face at +100 on the normal side.
    /// </summary>
    private XYZ BuildDepthAlignmentOffsetVectorInternal(
        DepthAlignmentBasis? basis,
        string symbolName,
        int rotationStep,
        ICollection<string> warnings,
        ISet<string> warningKeys)
    {
        if (basis is null)
        {
            return XYZ.Zero;
        }

        if (!TryParseDepthMmFromSymbolName(symbolName, out var currentDepthMm))
        {
            AddDepthAlignmentWarningOnce(
                warnings,
                warningKeys,
                $"symbol-depth:{symbolName}",
                $"揃え面補正: 型名末尾の寸法トークンから奥行寸法を解析できません。Type:{symbolName}");
            return XYZ.Zero;
        }

        var deltaMm = (basis.DepthMm - currentDepthMm) / 2.0;
        if (Math.Abs(deltaMm) <= 1e-9)
        {
            return XYZ.Zero;
        }

        var deltaInternal = UnitUtils.ConvertToInternalUnits(deltaMm, UnitTypeId.Millimeters);
        var outwardNormal = ResolvePreviewFaceNormal(rotationStep);
        return outwardNormal.Multiply(deltaInternal);
    }

    /// <summary>
    /// warningKeys ensures each key adds its message only once across the whole call.
    /// </summary>
    private void AddDepthAlignmentWarningOnce(
        ICollection<string> warnings,
        ISet<string> warningKeys,
        string key,
        string message)
    {
        if (!warningKeys.Add(key))
        {
            return;
        }

        warnings.Add(message);
    }

    /// <summary>
    /// Face normal for each quarter-turn step; negative steps wrap, so -1 behaves as 3 and gives
    /// -X.
    /// </summary>
    private XYZ ResolvePreviewFaceNormal(int rotationStep)
    {
        var normalizedStep = rotationStep % 4;
        if (normalizedStep < 0)
        {
            normalizedStep += 4;
        }

        return normalizedStep switch
        {
            0 => -XYZ.BasisY,
            1 => XYZ.BasisX,
            2 => XYZ.BasisY,
            _ => -XYZ.BasisX
        };
    }

    /// <summary>
    /// Joins every digit in the text, so "400A" gives 400 and "1,000A" gives 1000. Text without
    /// digits fails the parse.
    /// </summary>
    private bool TryParseRatedCurrentAmpere(string? ratedCurrent, out int ampere)
    {
        ampere = 0;
        if (string.IsNullOrWhiteSpace(ratedCurrent))
        {
            return false;
        }

        var digits = new List<char>();
        digits.AddRange(ratedCurrent.Where(char.IsDigit));
        return int.TryParse(new string(digits.ToArray()), out ampere);
    }

    /// <summary>
    /// Reads the depth from the last space-separated token of the type name, taking the text after
    /// its last 'x' or, failing that, 'X'. So "… 150x180" gives 180. The number is parsed with the
    /// current culture.
    /// </summary>
    private bool TryParseDepthMmFromSymbolName(string? symbolName, out double depthMm)
    {
        depthMm = 0.0;
        if (string.IsNullOrWhiteSpace(symbolName))
        {
            return false;
        }

        var tokens = symbolName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            return false;
        }

        var dimensionToken = tokens[tokens.Length - 1];
        var xIndex = dimensionToken.LastIndexOf('x');
        if (xIndex < 0)
        {
            xIndex = dimensionToken.LastIndexOf('X');
        }

        if (xIndex < 0 || xIndex >= dimensionToken.Length - 1)
        {
            return false;
        }

        return double.TryParse(dimensionToken[(xIndex + 1)..], out depthMm);
    }

    /// <summary>
    /// Quarter turns to radians after wrapping into 0–3; for example 1 gives π/2 and -1 gives 3π/2.
    /// </summary>
    private double ToRotationAngleRad(int rotationStep)
    {
        var normalizedStep = rotationStep % 4;
        if (normalizedStep < 0)
        {
            normalizedStep += 4;
        }

        return normalizedStep * (Math.PI / 2.0);
    }
}
