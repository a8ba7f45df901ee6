/*
 * Places one PB instance per placement request, connects it to the PJ instance found for the
 * request's column, floor and tier, and then writes system, demand factor and room name values
 * onto every PB that connected. For each request it resolves a family type from the model type and
 * Af value and gets the PJ's PB connectors from the connector selector, ordered toward the preview
 * side. It then tries those connectors in turn. Each attempt places the PB on a PJ host face, or
 * failing that as a rotated point instance at the connector origin, and keeps it only if the
 * connection succeeds; otherwise it deletes the new PB before moving to the next connector.
 * Parameter writes are collected and applied after all requests, and every problem is reported
 * through the shared warnings collection instead of being thrown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ObteRo.Models.EPSAutoModeling;
using ObteRo.Utils;

namespace ObteRo.Services.EPSAutoModeling;

/// <summary>BranchBox（Branch_PB）の配置・PB/PJ接続を担当するサービス。</summary>
internal sealed class BranchBoxPlacementService
{
    /// <summary>
    /// Instance parameter names written to placed PBs. The first is set to "0" right after each
    /// creation; the other two are written only in the deferred assignment pass.
    /// </summary>
    private const string PbServiceSpaceParameterName = "サービススペース";
    private const string PbDemandFactorParameterName = "需要率";
    private const string PbRoomNameParameterName = "部屋名";
    private readonly Document _doc;
    private readonly EpsAutoModelingFamilyNameResolver _familyNameResolver;
    private readonly BranchBoxHostFaceResolver _hostFaceResolver;
    private readonly PjConnectorSelector _pjConnectorSelector;
    private readonly EpsAutoModelingSystemNoParameterWriter _systemNoParameterWriter;
    private readonly EpsAutoModelingRequiredInstanceParameterWriter _requiredParameterWriter;
    /// <summary>
    /// Keyed as "familyName|af" for the lifetime of this service, so a type found once is reused
    /// without another collector query. Misses are not cached, so a missing type is searched for
    /// and warned about again on every request that needs it.
    /// </summary>
    private readonly Dictionary<string, FamilySymbol> _symbolCacheByKey;

    public BranchBoxPlacementService(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _familyNameResolver = new EpsAutoModelingFamilyNameResolver();
        _hostFaceResolver = new BranchBoxHostFaceResolver();
        _pjConnectorSelector = new PjConnectorSelector();
        _systemNoParameterWriter = new EpsAutoModelingSystemNoParameterWriter();
        _requiredParameterWriter = new EpsAutoModelingRequiredInstanceParameterWriter();
        _symbolCacheByKey = new Dictionary<string, FamilySymbol>();
    }

    /// <summary>BranchBox（Branch_PB）を各列に面ベースで配置して PJ（Branch_PJ）へ接続する。</summary>
    public void PlaceBranchBoxes(EpsAutoModelingModelingContext context,
        IReadOnlyList<EpsAutoModelingPlacedPj> placedPjs,
        int rotationStep,
        ICollection<string> warnings,
        ICollection<ElementId>? createdElementIds = null)
    {
        // createdElementIds is optional and receives only PBs that were both placed and connected;
        // the three checked arguments are required.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(placedPjs);
        ArgumentNullException.ThrowIfNull(warnings);

        // With no requests or no PJs nothing is created and no warning is added.
        if (context.BranchBoxPlacementRequests.Count == 0 || placedPjs.Count == 0) return;

        // rotationStep is reduced modulo 4 to a quarter-turn angle; the same angle rotates the
        // preview direction, the column offset direction and any point-placed PB.
        var rotationAngle = ToRotationAngleRad(rotationStep);
        var rotationTransform = Transform.CreateRotation(XYZ.BasisZ, rotationAngle);
        // Preview direction is world -Y turned by the rotation. For step 1, +Y rotated by π/2
        // becomes -X, and the negation gives +X.
        var previewDirectionInXy = rotationTransform.OfVector(XYZ.BasisY).Normalize().Negate();
        // Fractional center of the column list: 3 columns give 1.0, so the middle column has no
        // offset; 4 columns give 1.5, so every column has one.
        var centerColumnIndex = (context.ColumnKeysInOrder.Count - 1) / 2.0;
        // Parameter writes are held here and applied only after every request has been handled.
        var pendingInstanceAssignments = new List<(FamilyInstance Instance, string SystemName, string DemandFactor, string RoomName)>();
        // Lookup is built once per call; keys use each PJ's floor label as stored and compare it
        // exactly.
        var pjsByColumnFloorAndTier = BuildPjsByColumnFloorAndTier(placedPjs);

        foreach (var request in context.BranchBoxPlacementRequests)
        {
            var floorLabel = request.FloorLabel.Trim();
            // No PJ for this column, floor and tier means the request is skipped with a warning.
            if (!pjsByColumnFloorAndTier.TryGetValue((request.ColumnIndex, floorLabel, request.TierIndex), out var basePjInstance))
            {
                warnings.Add($"PB: 対応する PJ が見つかりません。Floor:{floorLabel} Col:{request.ColumnIndex} TierFromBottom:{request.TierIndex}");
                continue;
            }

            // Type resolution adds its own warning on failure, so the request is simply skipped
            // here.
            if (!TryResolveBranchBoxSymbol(request.ModelType, request.Af, warnings, out var boxSymbol)) continue;
            // An inactive type is activated and the document regenerated before any instance of it
            // is created.
            if (boxSymbol is not null && !boxSymbol.IsActive) 
            { 
                boxSymbol.Activate(); 
                _doc.Regenerate(); 
            }

            // PJ の全コネクタをPB向けコネクタ判定し、正面寄りの順に返す
            if (!_pjConnectorSelector.TryGetPjConnectors(basePjInstance, out _, out var availablePjPbConnectors, out var pjConnectorLookupFailureReason))
            {
                warnings.Add($"PB: PJ コネクタの取得に失敗しました。PjId:{basePjInstance.Id.Value} {pjConnectorLookupFailureReason}");
                continue;
            }

            // Stays null for a column at the exact center, so connector ordering gets no lateral
            // bias. Otherwise it is the rotated sign of the column offset: with 3 columns at step
            // 0, column 0 gives offset -1 and direction -X, and column 2 gives +X.
            XYZ? pjConnectorOffsetDirection = null;
            var xOffsetFromCenter = request.ColumnIndex - centerColumnIndex;
            if (Math.Abs(xOffsetFromCenter) > 1e-9)
            {
                pjConnectorOffsetDirection = rotationTransform
                    .OfVector(new XYZ(xOffsetFromCenter, 0.0, 0.0))
                    .Normalize();
            }

            var orderedPjPbConnectors = _pjConnectorSelector.OrderPjPbConnectorsByPreviewSide(
                basePjInstance,
                availablePjPbConnectors,
                previewDirectionInXy,
                pjConnectorOffsetDirection);
            // An empty ordering means there is nothing to try, so the request is skipped with a
            // warning.
            if (orderedPjPbConnectors.Count == 0)
            {
                warnings.Add($"PB: PJ の PB 用コネクタを正面基準で選択できませんでした。PjId:{basePjInstance.Id.Value}");
                continue;
            }

            // Shared label that ties every warning from this request to its floor, column, tier,
            // Af value and PJ.
            var attemptContext = $"Floor:{floorLabel} Col:{request.ColumnIndex} TierFromBottom:{request.TierIndex} Af:{request.Af}AF PjId:{basePjInstance.Id.Value}";
            FamilyInstance? createdBranchBox = null;
            Connector? connectedPjConnector = null;
            // Taken from attemptCreatedByFacePlacement, which is true only when the point fallback
            // produced the PB. It drives the fallback warning after the loop.
            var createdByFacePlacement = false;
            var pjPbConnectionFailures = new List<string>();

            // Connectors are tried in the selector's order. The loop ends at the first successful
            // connection, when face placement signals an abort, or when a failed PB cannot be
            // deleted.
            foreach (var selectedPjPbConnector in orderedPjPbConnectors)
            {
                var facePlacementFallbackReasons = new List<string>();
                var createdByPjFace = TryCreatePbOnPjFace(
                    boxSymbol,
                    basePjInstance,
                    selectedPjPbConnector,
                    request.IsReverseConnection,
                    rotationStep,
                    false,
                    attemptContext,
                    facePlacementFallbackReasons,
                    out var shouldAbortFallback);
                // Abort means a partly created PB could not be deleted. Further connectors are not
                // tried while that instance remains in the model.
                if (shouldAbortFallback)
                {
                    pjPbConnectionFailures.AddRange(facePlacementFallbackReasons);
                    break;
                }

                var attemptCreatedByFacePlacement = false;
                // Face placement returned nothing but may continue, so a point-placed PB is tried
                // at the same connector origin with the rotation angle.
                if (createdByPjFace is null)
                {
                    createdByPjFace = CreatePbOnPoint(
                        boxSymbol,
                        selectedPjPbConnector.Origin,
                        rotationAngle,
                        attemptContext,
                        facePlacementFallbackReasons);
                    if (createdByPjFace is null)
                    {
                        pjPbConnectionFailures.AddRange(facePlacementFallbackReasons);
                        continue;
                    }

                    attemptCreatedByFacePlacement = true;
                }

                // Connection decides whether this attempt counts. A placed PB that fails to
                // connect is deleted below.
                var connected = _pjConnectorSelector.TryConnectPjToPb(selectedPjPbConnector, createdByPjFace, facePlacementFallbackReasons, attemptContext);
                if (connected)
                {
                    createdBranchBox = createdByPjFace;
                    connectedPjConnector = selectedPjPbConnector;
                    createdByFacePlacement = attemptCreatedByFacePlacement;
                    break;
                }

                // Reasons are recorded before deletion. A deletion failure adds its own message to
                // the same list and ends the search over connectors.
                pjPbConnectionFailures.AddRange(facePlacementFallbackReasons);
                if (!TryDeleteFailedPb(createdByPjFace!, pjPbConnectionFailures, attemptContext))
                {
                    break;
                }
            }

            // Reaching here without both values means every connector failed or the search was
            // stopped early.
            if (createdBranchBox is null || connectedPjConnector is null)
            {
                warnings.Add($"PB: すべての候補コネクタで配置/接続に失敗しました。{attemptContext}");
                // The same reason can repeat across connectors, so each distinct message is
                // reported once.
                foreach (var reason in pjPbConnectionFailures.Distinct(StringComparer.Ordinal))
                {
                    warnings.Add(reason);
                }
                continue;
            }

            createdElementIds?.Add(createdBranchBox.Id);
            // The EPS name from the context is what gets written as the room name.
            pendingInstanceAssignments.Add((createdBranchBox, request.SystemName, request.DemandFactor, context.EpsName));
            if (createdByFacePlacement) warnings.Add($"PB: face-based 失敗のため点配置にフォールバックしました。{attemptContext}");
        }

        // Runs once after all requests, so a failed request never leaves behind a half-written PB.
        ApplyPendingInstanceAssignments(pendingInstanceAssignments, warnings);
    }

    /// <summary>PB 配置インスタンスへ系統No・需要率・部屋名を反映する。</summary>
    private void ApplyPendingInstanceAssignments(
        IReadOnlyList<(FamilyInstance Instance, string SystemName, string DemandFactor, string RoomName)> assignments,
        ICollection<string> warnings)
    {
        foreach (var assignment in assignments)
        {
            var instance = assignment.Instance;
            var systemName = assignment.SystemName;
            var demandFactor = assignment.DemandFactor;
            var roomName = assignment.RoomName;
            // Skips entries whose instance is null or no longer valid in the document.
            if (instance is null || !instance.IsValidObject) continue;
            var warningContext = $"PB:{instance.Id.Value}";
            // A failed system number write only adds a warning; the demand factor and room name
            // are still attempted.
            if (!_systemNoParameterWriter.TryApply(instance, systemName, out var resultMessage))
            {
                warnings.Add($"{warningContext}: 系統No 反映に失敗しました。値:{systemName} 理由:{resultMessage}");
            }

            ApplyDemandFactor(instance, demandFactor, warnings, warningContext);
            ApplyRoomName(instance, roomName, warnings, warningContext);
        }
    }

    /// <summary>PB インスタンスへ部屋ごとの需要率（保証/非保証）を反映する。</summary>
    private void ApplyDemandFactor(
        FamilyInstance instance,
        string demandFactor,
        ICollection<string> warnings,
        string warningContext)
    {
        // Blank or whitespace values write nothing and add no warning.
        if (string.IsNullOrWhiteSpace(demandFactor)) return;
        var normalizedDemandFactor = demandFactor.Trim();
        // Writes the trimmed value; a failed write adds a warning that carries the value and the
        // writer's message.
        if (!_requiredParameterWriter.TryApply(instance, PbDemandFactorParameterName, normalizedDemandFactor, out var resultMessage))
        {
            warnings.Add(
                $"{warningContext}: PB の {PbDemandFactorParameterName} 反映に失敗しました。値:{normalizedDemandFactor} 理由:{resultMessage}");
        }
    }

    /// <summary>PB インスタンスへ部屋名を反映する。</summary>
    private void ApplyRoomName(
        FamilyInstance instance,
        string roomName,
        ICollection<string> warnings,
        string warningContext)
    {
        // Same rule as the demand factor: blank values are skipped silently and the trimmed value
        // is written.
        if (string.IsNullOrWhiteSpace(roomName)) return;
        var normalizedRoomName = roomName.Trim();
        if (!_requiredParameterWriter.TryApply(instance, PbRoomNameParameterName, normalizedRoomName, out var resultMessage))
        {
            warnings.Add(
                $"{warningContext}: PB の {PbRoomNameParameterName} 反映に失敗しました。値:{normalizedRoomName} 理由:{resultMessage}");
        }
    }

    /// <summary>失敗した PB インスタンスを削除して、次候補の配置/接続を安全に再試行する。</summary>
    private bool TryDeleteFailedPb(FamilyInstance pbInstance, ICollection<string> warnings, string contextLabel)
    {
        // Returns false after adding a warning. Callers take false as a signal to stop trying
        // further candidates.
        try
        {
            _doc.Delete(pbInstance.Id);
            return true;
        }
        catch (Exception ex)
        {
            warnings.Add($"PB: 失敗した PB の削除に失敗しました。{contextLabel} PbId:{pbInstance.Id.Value} Error:{ex.Message}");
            return false;
        }
    }
    /// <summary>
    /// Returns the first PB that is created on a host face and whose parameter write succeeds. A
    /// null result with shouldAbortFallback false lets the caller fall back to point placement; a
    /// null result with it true means an instance was left that could not be deleted.
    /// </summary>
    private FamilyInstance? TryCreatePbOnPjFace(
        FamilySymbol symbol,
        FamilyInstance pjInstance,
        Connector pjPbConnector,
        bool isReverseConnection,
        int rotationStep,
        bool prioritizeConnectorDirection,
        string contextLabel,
        ICollection<string> warnings,
        out bool shouldAbortFallback)
    {
        shouldAbortFallback = false;
        try
        {
            // Every host face and direction attempt uses the connector origin as the insertion
            // point.
            var pjPbWorldPoint = pjPbConnector.Origin;
            // Host faces come back in the resolver's order, and for each face the direction
            // candidates are tried in the order they were built.
            var hostFaces = _hostFaceResolver.FindHostFaces(pjInstance, pjPbConnector, rotationStep, prioritizeConnectorDirection);
            if (hostFaces.Count == 0)
            {
                warnings.Add($"PB: face-based 失敗（ホスト面解決）。{contextLabel}");
                return null;
            }

            // Only the last exception's message is reported once all faces and directions are
            // exhausted.
            Exception? lastExceptionForHostFace = null;
            foreach (var hostFaceReference in hostFaces)
            {
                var referenceDirectionCandidates = BuildReferenceDirectionCandidates(hostFaceReference, pjPbConnector, isReverseConnection);
                foreach (var referenceDirection in referenceDirectionCandidates)
                {
                    FamilyInstance? attemptInstance = null;
                    try
                    {
                        attemptInstance = _doc.Create.NewFamilyInstance(
                            hostFaceReference,
                            pjPbWorldPoint,
                            referenceDirection,
                            symbol);
                        // The regenerate and parameter write are inside the same try, so a failure
                        // at either point deletes the new instance and moves on to the next
                        // direction.
                        _doc.Regenerate();
                        RevitUtilities.UpdateInstanceParam(attemptInstance, PbServiceSpaceParameterName, "0");
                        return attemptInstance;
                    }
                    catch (Exception directionEx)
                    {
                        // attemptInstance is still null when NewFamilyInstance itself threw, so
                        // there is nothing to delete in that case.
                        if (attemptInstance is not null && !TryDeleteFailedPb(attemptInstance, warnings, contextLabel))
                        {
                            shouldAbortFallback = true;
                            return null;
                        }
                        lastExceptionForHostFace = directionEx;
                    }
                }
            }

            warnings.Add($"PB: face-based 失敗。{contextLabel} Error:{lastExceptionForHostFace?.Message ?? "reference direction candidates exhausted"}");
            return null;
        }
        catch (Exception ex)
        {
            // Catches failures from host face resolution or candidate building, which are reported
            // as a single face-based failure.
            warnings.Add($"PB: face-based 失敗。{contextLabel} Error:{ex.Message}");
            return null;
        }
    }
    /// <summary>
    /// Order matters because the first direction that produces an instance wins.
    /// </summary>
    private IReadOnlyList<XYZ> BuildReferenceDirectionCandidates(
        Reference hostFaceReference,
        Connector pjPbConnector,
        bool isReverseConnection)
    {
        var candidates = new List<XYZ>();
        // The vertical base direction goes first: +Z for a reverse connection, -Z otherwise.
        var baseDirection = isReverseConnection ? XYZ.BasisZ : -XYZ.BasisZ;
        candidates.Add(baseDirection);

        // Next come both signs of each connector axis, then both signs of world X and Y.
        var connectorTransform = pjPbConnector.CoordinateSystem;
        candidates.Add(connectorTransform.BasisX);
        candidates.Add(-connectorTransform.BasisX);
        candidates.Add(connectorTransform.BasisY);
        candidates.Add(-connectorTransform.BasisY);
        candidates.Add(connectorTransform.BasisZ);
        candidates.Add(-connectorTransform.BasisZ);
        candidates.Add(XYZ.BasisX);
        candidates.Add(-XYZ.BasisX);
        candidates.Add(XYZ.BasisY);
        candidates.Add(-XYZ.BasisY);

        var referenceObject = _doc.GetElement(hostFaceReference.ElementId)
            ?.GetGeometryObjectFromReference(hostFaceReference);
        // A planar face adds in-face directions as cross products of its normal. For a normal of
        // +X, crossing with Z gives -Y, crossing with X gives zero, and crossing with Y gives +Z.
        if (referenceObject is Face face && face is PlanarFace planarFace && !planarFace.FaceNormal.IsZeroLength())
        {
            var faceNormal = planarFace.FaceNormal.Normalize();
            candidates.Add(faceNormal.CrossProduct(XYZ.BasisZ));
            candidates.Add(faceNormal.CrossProduct(XYZ.BasisX));
            candidates.Add(faceNormal.CrossProduct(XYZ.BasisY));
        }

        var sanitizedCandidates = new List<XYZ>();
        var hostFaceNormal = referenceObject is Face faceObject && faceObject is PlanarFace hostPlanarFace && !hostPlanarFace.FaceNormal.IsZeroLength()
            ? hostPlanarFace.FaceNormal.Normalize()
            : null;
        foreach (var candidate in candidates)
        {
            if (candidate.IsZeroLength()) continue;
            var normalizedCandidate = candidate.Normalize();
            // Directions within about 18 degrees of the face normal are dropped, since they give
            // no usable in-face direction. For a +X normal, ±X go and -Z and ±Y stay. Non-planar
            // faces get no such filter.
            if (hostFaceNormal is not null && Math.Abs(hostFaceNormal.DotProduct(normalizedCandidate)) > 0.95) continue;
            // Near-duplicates are dropped using the library's tolerance comparison, so the first
            // occurrence keeps its place in the order.
            if (sanitizedCandidates.Any(existing => existing.IsAlmostEqualTo(normalizedCandidate))) continue;
            sanitizedCandidates.Add(normalizedCandidate);
        }

        // If filtering removed everything, the base direction is returned so that at least one
        // attempt is made.
        if (sanitizedCandidates.Count == 0)
        {
            sanitizedCandidates.Add(baseDirection);
        }
        return sanitizedCandidates;
    }
    /// <summary>
    /// Fallback placement: an unhosted non-structural instance at the connector origin, turned
    /// about a vertical axis through that point.
    /// </summary>
    private FamilyInstance? CreatePbOnPoint(
        FamilySymbol symbol,
        XYZ origin,
        double rotationAngleRad,
        string contextLabel,
        ICollection<string> warnings)
    {
        try
        {
            var instance = _doc.Create.NewFamilyInstance(origin, symbol, StructuralType.NonStructural);
            _doc.Regenerate();

            if (Math.Abs(rotationAngleRad) > 1e-9)
            {
                try
                {
                    var axis = Line.CreateBound(origin, origin + XYZ.BasisZ);
                    // A missing Location skips the rotation without a warning. A rotation
                    // exception only adds a warning, and the instance is still returned unrotated.
                    instance.Location?.Rotate(axis, rotationAngleRad);
                    _doc.Regenerate();
                }
                catch (Exception rotationEx)
                {
                    warnings.Add($"PB: 点配置後の回転に失敗しました。{contextLabel} Error:{rotationEx.Message}");
                }
            }

            RevitUtilities.UpdateInstanceParam(instance, PbServiceSpaceParameterName, "0");
            return instance;
        }
        catch (Exception ex)
        {
            // A creation or parameter write failure is reported and returns null.
            warnings.Add($"PB: 点配置に失敗しました。{contextLabel} Error:{ex.Message}");
            return null;
        }
    }

    /// <summary>PB タイプを解決する（family 名と AF を含む名前で検索）。</summary>
    private bool TryResolveBranchBoxSymbol(string modelType, int af, ICollection<string> warnings, out FamilySymbol? symbol)
    {
        symbol = null;
        // The family name comes from the model type; the type name must contain the Af token, for
        // example "400AF" when af is 400, compared without regard to case.
        var familyName = _familyNameResolver.Resolve(modelType, "PB");
        var cacheKey = $"{familyName}|{af}";
        if (_symbolCacheByKey.TryGetValue(cacheKey, out var cached)) { symbol = cached; return true; }

        var token = $"{af}AF";
        // When several types match, the first one in collector order is used.
        var candidate = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(t =>
                t.FamilyName.Equals(familyName, StringComparison.OrdinalIgnoreCase)
                && t.Name.Contains(token, StringComparison.OrdinalIgnoreCase));

        if (candidate is null)
        {
            warnings.Add($"PB: タイプが見つかりませんでした。Family:{familyName} Af:{token}");
            return false;
        }

        _symbolCacheByKey[cacheKey] = candidate;
        symbol = candidate;
        return true;
    }

    /// <summary>列・階・レベル順の索引から PJ インスタンスを解決する辞書を作る。</summary>
    private Dictionary<(int columnIndex, string floorLabel, int tierIndex), FamilyInstance> BuildPjsByColumnFloorAndTier(
        IReadOnlyList<EpsAutoModelingPlacedPj> placedPjs)
    {
        // PJs without a floor label or tier are left out. A later PJ with the same column, floor
        // and tier replaces an earlier one.
        var map = new Dictionary<(int, string, int), FamilyInstance>();
        foreach (var pj in placedPjs)
        {
            if (string.IsNullOrWhiteSpace(pj.FloorLabel)) continue;
            if (!pj.TierIndex.HasValue) continue;
            var key = (pj.ColumnIndex, pj.FloorLabel, pj.TierIndex.Value);
            map[key] = pj.Instance;
        }
        return map;
    }

    /// <summary>回転ステップ（4 で正規化）から回転角(rad)に変換する（0=0rad, 1=π/2, 2=π, 3=3π/2）。</summary>
    private double ToRotationAngleRad(int rotationStep)
    {
        // C# remainder keeps the sign, so negative steps are shifted up: -1 gives -1, then 3, then
        // 3π/2; 5 gives 1, then π/2.
        var normalizedStep = rotationStep % 4;
        if (normalizedStep < 0) normalizedStep += 4;
        return (Math.PI / 2.0) * normalizedStep;
    }
}
