/*
 * Changes the family type of the components connected to a starting terminal and rebuilds their
 * connector links. ApplyType gets the connected set from the traverse service and cuts every link.
 * It then changes the type of each multi-connector family instance in place and joins neighbouring
 * instances through their best-scoring connector pair. Single-connector instances are recreated
 * with the target type instead: each is turned to match the old connector's Z and X directions,
 * moved onto the old connector origin, and has the old instance deleted. Each new terminal is then
 * attached to the nearest compatible connector, and the result maps every deleted terminal's id to
 * its replacement.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class TypeApplyService : ITypeApplyService
    {
        private readonly Document _doc;
        private readonly IComponentTraverseService _componentTraverseService;
        private readonly ITerminalPartProvider _terminalPartProvider;
        private readonly IPbPjMappingService _pbPjMappingService;

        /// <summary>
        /// Largest distance, in the document's internal length units, at which two connector
        /// origins are still treated as coincident and may be joined.
        /// </summary>
        private const double ConnectorTolerance = 1.0;
        /// <summary>
        /// Angle tolerance in radians; angles at or below it count as already aligned, and angles
        /// within it of π count as a half turn.
        /// </summary>
        private const double AngleTolerance = 0.000001;

        public TypeApplyService(Document doc,
                                IComponentTraverseService traverseService,
                                ITerminalPartProvider terminalPartProvider,
                                IPbPjMappingService pbPjMappingService)
        {
            _doc = doc;
            _componentTraverseService = traverseService;
            _terminalPartProvider = terminalPartProvider;
            _pbPjMappingService = pbPjMappingService;
        }

        public ApplyTypeResult ApplyType(TerminalPartModel startTerminalPart, TypeApplyOptions options)
        {
            // Returns an empty result when there is no start terminal or it has no family
            // instance, so nothing is disconnected or changed.
            if (startTerminalPart is not { FamilyInstance: not null })
                return new ApplyTypeResult();

            var allComponents = _componentTraverseService.GetAllConnectedComponents(startTerminalPart);
            if (allComponents.Count == 0)
                return new ApplyTypeResult();

            // ① すべて切断
            DisconnectAllConnections(allComponents);

            // ② 端子以外のタイプ変更と配置
            var (nonTerminalPartList, terminalPartList) = ChangeTypesExceptTerminals(allComponents, options);

            // ③ 直接接続するもの同士にて、最短接続
            ReconnectComponents(nonTerminalPartList);

            // The old ids are captured before RecreateTerminals deletes the old instances.
            var oldTerminalIdList = new List<ElementId>();
            oldTerminalIdList.AddRange(terminalPartList.Select(tp => tp.Id));
            var newTerminalList = RecreateTerminals(terminalPartList, options);

            ReconnectTerminals(newTerminalList, nonTerminalPartList);

            var terminalMap = new Dictionary<ElementId, FamilyInstance>();
            // Index i pairs correctly because RecreateTerminals appends exactly one new instance
            // per input terminal, in input order, or throws.
            for (int i = 0; i < oldTerminalIdList.Count; i++)
            {
                terminalMap[oldTerminalIdList[i]] = newTerminalList[i];
            }

            return new ApplyTypeResult
            {
                TerminalMap = terminalMap
            };
        }

        /// <summary>
        /// Turns the new instance in two stages about the old location: first the connector Z axis
        /// onto oldZ, then the connector X axis onto oldX about the refreshed Z. A 180° step is
        /// tried first as two mirrors, falling back to a single rotation.
        /// </summary>
        private void AdjustSstFejOrientation(FamilyInstance newFi, XYZ newZ, XYZ oldZ, XYZ oldX, XYZ oldLoc, double angleZ)
        {
            if (angleZ > AngleTolerance)
            {
                XYZ axis = ResolveRotationAxis(newZ, oldZ, angleZ);
                // A zero axis means no rotation direction could be found, so the whole adjustment,
                // including the X step, is skipped.
                if (axis.IsZeroLength())
                    return;

                bool shouldTryDoubleMirror = Math.Abs(angleZ - Math.PI) < AngleTolerance;

                if (!shouldTryDoubleMirror || !TryApplyHalfTurnByDoubleMirror(newFi.Id, oldLoc, axis))
                {
                    var axisLine = Line.CreateBound(oldLoc, oldLoc + axis);
                    ElementTransformUtils.RotateElement(_doc, newFi.Id, axisLine, angleZ);
                }
            }

            // The connector frame is read again after the first turn so that the X comparison uses
            // the current orientation.
            var newConnector = GetAllConnectors(newFi).First();
            var newX = newConnector.CoordinateSystem.BasisX.Normalize();
            var newZRefreshed = newConnector.CoordinateSystem.BasisZ.Normalize();

            double deltaAngle = newX.AngleTo(oldX);
            if (deltaAngle <= AngleTolerance)
                return;

            if (Math.Abs(deltaAngle - Math.PI) < AngleTolerance &&
                TryApplyHalfTurnByDoubleMirror(newFi.Id, oldLoc, newZRefreshed))
            {
                return;
            }

            if (newZRefreshed.IsZeroLength())
                return;

            // RotateElement turns a positive angle counter-clockwise about the axis direction. If
            // newX × oldX points against Z, the turn from newX to oldX is clockwise, so the angle
            // is negated.
            if (newX.CrossProduct(oldX).DotProduct(newZRefreshed) < 0)
            {
                deltaAngle = -deltaAngle;
            }

            var refAxisLine = Line.CreateBound(oldLoc, oldLoc + newZRefreshed);
            ElementTransformUtils.RotateElement(_doc, newFi.Id, refAxisLine, deltaAngle);
        }

        /// <summary>
        /// Returns the unit axis that turns currentDirection toward targetDirection. When the two
        /// are parallel with a half-turn angle, it returns any axis perpendicular to
        /// currentDirection. When they are parallel with a near-zero angle, it returns a zero
        /// vector. Example: currentDirection (1,0,0) has |X| ≥ 0.9, so BasisY × (1,0,0) gives
        /// (0,0,-1).
        /// </summary>
        private static XYZ ResolveRotationAxis(XYZ currentDirection, XYZ targetDirection, double angle)
        {
            var axis = currentDirection.CrossProduct(targetDirection);
            if (axis.IsZeroLength())
            {
                if (Math.Abs(angle - Math.PI) < AngleTolerance)
                {
                    // The helper basis vector is chosen to be far from parallel to the direction,
                    // so the cross product is not near zero.
                    axis = Math.Abs(currentDirection.X) < 0.9
                        ? XYZ.BasisX.CrossProduct(currentDirection).Normalize()
                        : XYZ.BasisY.CrossProduct(currentDirection).Normalize();
                }
            }
            else
            {
                axis = axis.Normalize();
            }

            return axis;
        }

        /// <summary>
        /// Case-insensitive prefix match on the family name; a missing symbol or family yields an
        /// empty name and false.
        /// </summary>
        private static bool IsSstFejFamily(FamilyInstance instance)
        {
            const string prefix = "SS-T_FEJ";
            string familyName = instance.Symbol?.Family?.Name ?? string.Empty;
            return familyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Performs a 180° turn about the given axis by mirroring across two planes. Both planes
        /// contain the axis and their normals are perpendicular, and two such reflections compose
        /// to a half turn about their intersection line. Returns false if the planes can't be built
        /// or either mirror throws.
        /// </summary>
        private bool TryApplyHalfTurnByDoubleMirror(ElementId elementId, XYZ axisOrigin, XYZ axisDirection)
        {
            if (axisDirection.IsZeroLength())
                return false;

            var normalizedAxis = axisDirection.Normalize();
            var referenceVector = XYZ.BasisZ;

            // A reference nearly parallel to the axis would give a near-zero cross product, so
            // BasisX replaces BasisZ when the axis is within about 8° of vertical.
            if (Math.Abs(normalizedAxis.DotProduct(referenceVector)) > 0.99)
                referenceVector = XYZ.BasisX;

            var planeNormal1 = normalizedAxis.CrossProduct(referenceVector);
            if (planeNormal1.IsZeroLength())
                return false;

            planeNormal1 = planeNormal1.Normalize();
            var planeNormal2 = normalizedAxis.CrossProduct(planeNormal1);
            if (planeNormal2.IsZeroLength())
                return false;

            planeNormal2 = planeNormal2.Normalize();

            var mirrorPlane1 = Plane.CreateByNormalAndOrigin(planeNormal1, axisOrigin);
            var mirrorPlane2 = Plane.CreateByNormalAndOrigin(planeNormal2, axisOrigin);

            try
            {
                var elementIds = new[] { elementId };
                // With copy set to false the element itself is mirrored rather than duplicated.
                ElementTransformUtils.MirrorElements(_doc, elementIds, mirrorPlane1, false);
                ElementTransformUtils.MirrorElements(_doc, elementIds, mirrorPlane2, false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void DisconnectAllConnections(IEnumerable<ComponentModel> components)
        {
            // Only family instances are visited; each connector is disconnected from every element
            // in its AllRefs, and a failure is shown to the user without stopping the loop.
            foreach (var element in components.Select(c => c.Element).OfType<FamilyInstance>())
            {
                foreach (var (con, refCon) in GetAllConnectors(element).SelectMany(conn => conn.AllRefs.Cast<Connector>().Select(refConn => (conn, refConn))))
                {
                    try
                    {
                        con.DisconnectFrom(refCon);
                    }
                    catch (Exception ex)
                    {
                        TaskDialog.Show("切断エラー", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Sorts family instances into terminals (exactly one connector) and the rest, and gives
        /// each of the rest the target type. Returns the non-terminals first and the terminals
        /// second; other elements are dropped.
        /// </summary>
        private (List<FamilyInstance>, List<FamilyInstance>) ChangeTypesExceptTerminals(IEnumerable<ComponentModel> components, TypeApplyOptions options)
        {
            var terminalPartList = new List<FamilyInstance>();
            var nonTerminalPartList = new List<FamilyInstance>();
            var familyTarget = new Dictionary<ElementId, FamilySymbol>();

            foreach (var element in components.Select(c => c.Element))
            {
                if (element is not FamilyInstance fi)
                    continue;

                var allCon = GetAllConnectors(fi);
                int activeCount = allCon.Count;

                if (activeCount == 1)
                {
                    terminalPartList.Add(fi);
                    continue;
                }

                // The target symbol is looked up and activated once per family id and then reused
                // for every instance of that family.
                if (!familyTarget.TryGetValue(fi.Symbol.Family.Id, out var targetSymbol))
                {
                    targetSymbol = FindTargetSymbol(fi, options);
                    if (!targetSymbol.IsActive)
                    {
                        // An inactive symbol must be activated and the document regenerated before
                        // instances can use it.
                        targetSymbol.Activate();
                        _doc.Regenerate();
                    }
                    familyTarget[fi.Symbol.Family.Id] = targetSymbol;
                }

                nonTerminalPartList.Add(fi);

                if (fi.Symbol.Id != targetSymbol.Id)
                {
                    fi.ChangeTypeId(targetSymbol.Id);
                }
            }

            return (nonTerminalPartList, terminalPartList);
        }

        /// <summary>
        /// Joins each instance only to the next one in list order, so the order of the traverse
        /// result decides which pairs are tried. The first failure is shown and rethrown, which
        /// aborts the remaining joins.
        /// </summary>
        private void ReconnectComponents(List<FamilyInstance> others)
        {
            for (int i = 0; i < others.Count - 1; i++)
            {
                try
                {
                    ConnectWithBestMatch(others[i], others[i + 1]);
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("接続エラー", ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Replaces each terminal with a new instance of the target type and returns the new
        /// instances in input order. The old connector's origin and axes are captured before
        /// creation, because the old instance is deleted at the end of each pass.
        /// </summary>
        private List<FamilyInstance> RecreateTerminals(List<FamilyInstance> terminalParts, TypeApplyOptions options)
        {
            var newTerminals = new List<FamilyInstance>();

            foreach (var fi in terminalParts)
            {
                var loc = (fi.Location as LocationPoint)?.Point;
                var connector = GetAllConnectors(fi).First();
                var originalOrigin = connector.Origin;
                var oldZ = connector.CoordinateSystem.BasisZ.Normalize();
                var oldX = connector.CoordinateSystem.BasisX.Normalize();

                var targetSymbol = FindTargetSymbol(fi, options);
                if (!targetSymbol.IsActive)
                {
                    targetSymbol.Activate();
                    _doc.Regenerate();
                }

                // The new instance is placed at the old location point with the old host and
                // structural type.
                var newFi = _doc.Create.NewFamilyInstance(loc, targetSymbol, fi.Host, fi.StructuralType);
                CopyInstanceParameters(fi, newFi);

                var newConnector = GetAllConnectors(newFi).First();
                var newZ = newConnector.CoordinateSystem.BasisZ.Normalize();
                double angleZ = newZ.AngleTo(oldZ);

                if (IsSstFejFamily(fi))
                {
                    AdjustSstFejOrientation(newFi, newZ, oldZ, oldX, loc, angleZ);
                }
                else
                {
                    AdjustZDirection(newFi, newZ, oldZ, loc, angleZ);
                    // Regenerating here makes the connector frame read for AdjustRoll reflect the
                    // Z rotation just applied.
                    _doc.Regenerate();
                    AdjustRoll(newFi, GetAllConnectors(newFi).First().CoordinateSystem.BasisX.Normalize(), oldX, oldZ, loc);
                }

                _doc.Regenerate();
                // Rotations about the location point can shift the connector, so the instance is
                // moved until its nearest connector sits back on the old connector origin.
                AlignClosestConnectorToPoint(newFi, originalOrigin);

                newTerminals.Add(newFi);
                _doc.Delete(fi.Id);
            }

            return newTerminals;
        }

        /// <summary>
        /// Copies only the listed parameter names, matched case-insensitively, and only when both
        /// sides are writable. The target parameter is found by the source's Definition, and
        /// parameters with no storage type are left alone.
        /// </summary>
        private void CopyInstanceParameters(FamilyInstance source, FamilyInstance target)
        {
            var copyParamNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "サービススペース",
                "系統端点",
                "系統No",
                "グループ",
                "ケーブルサイズ",
                "使用本数",
                "力率"
            };

            foreach (Parameter sp in source.Parameters)
            {
                if (sp.IsReadOnly)
                    continue;

                string paramName = sp.Definition?.Name ?? "";
                if (!copyParamNames.Contains(paramName))
                    continue;

                var tp = target.get_Parameter(sp.Definition);
                if (tp == null || tp.IsReadOnly)
                    continue;

                try
                {
                    switch (sp.StorageType)
                    {
                        case StorageType.Double:
                            tp.Set(sp.AsDouble());
                            break;
                        case StorageType.Integer:
                            tp.Set(sp.AsInteger());
                            break;
                        case StorageType.String:
                            tp.Set(sp.AsString());
                            break;
                        case StorageType.ElementId:
                            tp.Set(sp.AsElementId());
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any set failure is rethrown with the parameter name, which stops the whole
                    // type application.
                    throw new InvalidOperationException($"パラメータ '{paramName}' のコピーに失敗しました。", ex);
                }
            }
        }

        /// <summary>
        /// Rotates the new instance about an axis through oldLoc so that its connector Z matches
        /// oldZ. It does nothing below the angle tolerance, or when the vectors are parallel
        /// without being opposite.
        /// </summary>
        private void AdjustZDirection(FamilyInstance newFi, XYZ newZ, XYZ oldZ, XYZ oldLoc, double angleZ)
        {
            if (angleZ <= AngleTolerance)
                return;

            var crossZ = newZ.CrossProduct(oldZ);
            if (crossZ.IsZeroLength())
            {
                if (Math.Abs(angleZ - Math.PI) < AngleTolerance)
                {
                    crossZ = Math.Abs(newZ.X) < 0.9
                        ? XYZ.BasisX.CrossProduct(newZ).Normalize()
                        : XYZ.BasisY.CrossProduct(newZ).Normalize();
                }
            }
            else
            {
                crossZ = crossZ.Normalize();
            }

            if (crossZ.IsZeroLength())
                return;

            var line = Line.CreateBound(oldLoc, oldLoc + crossZ);
            ElementTransformUtils.RotateElement(_doc, newFi.Id, line, angleZ);
        }

        /// <summary>
        /// Rolls the instance about oldZ until its connector X matches oldX, using the same sign
        /// rule as the SST FEJ case. Example: newX (1,0,0), oldX (0,1,0), oldZ (0,0,1) gives a
        /// cross of (0,0,1) with dot +1, so the rotation is +π/2.
        /// </summary>
        private void AdjustRoll(FamilyInstance newFi, XYZ newX, XYZ oldX, XYZ oldZ, XYZ oldLoc)
        {
            double angleX = newX.AngleTo(oldX);
            if (angleX <= AngleTolerance)
                return;

            if (newX.CrossProduct(oldX).DotProduct(oldZ) < 0)
            {
                angleX = -angleX;
            }

            var refLine = Line.CreateBound(oldLoc, oldLoc + oldZ);
            ElementTransformUtils.RotateElement(_doc, newFi.Id, refLine, angleX);
        }

        private void ReconnectTerminals(List<FamilyInstance> newTerminals, List<FamilyInstance> others)
        {
            foreach (var tp in newTerminals)
            {
                var tpConnectors = GetAllConnectors(tp);
                // Checks the other instances in order and stops at the first one whose single
                // closest compatible pair lies within tolerance; if that closest pair is too far,
                // the next instance is tried.
                foreach (var other in others)
                {
                    var match = FindClosestConnectors(tpConnectors, GetAllConnectors(other));
                    if (match != null && CanConnect(match.Item1, match.Item2))
                    {
                        Reconnect(match.Item1, match.Item2);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Picks one connector pair between two instances, using only unconnected connectors
        /// without the PB description. A pair must match in domain and type and lie within
        /// tolerance, and it is scored as distance + 10·(1 + Z·Z). Facing connectors (dot −1) add
        /// nothing, while same-facing ones add 20. Example: 0.5 apart facing scores 0.5, which
        /// beats 0.1 apart and perpendicular at 10.1.
        /// </summary>
        private void ConnectWithBestMatch(FamilyInstance fa, FamilyInstance fb)
        {
            var connectorsA = GetNonPbConnectors(fa);
            var connectorsB = GetNonPbConnectors(fb);
            connectorsA = connectorsA.Where(c => !c.IsConnected).ToList();
            connectorsB = connectorsB.Where(c => !c.IsConnected).ToList();

            var distanceMapping = new List<(Connector, Connector, double)>();

            foreach (var ca in connectorsA)
            {
                foreach (var cb in connectorsB)
                {
                    if (ca.Domain != cb.Domain || ca.ConnectorType != cb.ConnectorType)
                        continue;

                    var dist = ca.Origin.DistanceTo(cb.Origin);
                    if (dist > ConnectorTolerance)
                        continue;

                    var basisZ1 = ca.CoordinateSystem.BasisZ.Normalize();
                    var basisZ2 = cb.CoordinateSystem.BasisZ.Normalize();
                    if (basisZ1 is null || basisZ2 is null)
                        continue;

                    double dot = basisZ1.DotProduct(basisZ2);
                    double weight = 1.0 + dot;
                    double score = dist + (10.0 * weight);

                    distanceMapping.Add((ca, cb, score));
                }
            }

            // Having no candidate pair is an error, which ReconnectComponents reports and
            // rethrows.
            if (!distanceMapping.Any())
                throw new InvalidOperationException($"接続候補が見つかりませんでした: {fa.Name} ↔ {fb.Name}");

            var (bestA, bestB, _) = distanceMapping.OrderBy(x => x.Item3).First();

            // Both sides drop links to any other element so that each chosen connector ends up
            // linked only to its partner's owner.
            DisconnectOtherConnections(bestA, bestB);
            DisconnectOtherConnections(bestB, bestA);

            bestA.ConnectTo(bestB);
        }

        private void DisconnectOtherConnections(Connector main, Connector except)
        {
            var refs = new List<Connector>();
            // The refs are copied into a list before disconnecting so that AllRefs isn't
            // enumerated while it changes.
            refs.AddRange(main.AllRefs.Cast<Connector>().Where(r => (r.Owner?.Id != except.Owner?.Id)));
            foreach (var r in refs)
            {
                main.DisconnectFrom(r);
            }
        }

        /// <summary>
        /// Returns the pair with the smallest origin distance among domain- and type-compatible
        /// pairs, or null when none match. On equal distances the first pair found is kept, because
        /// the comparison is strict.
        /// </summary>
        private Tuple<Connector, Connector>? FindClosestConnectors(IEnumerable<Connector> consA, IEnumerable<Connector> consB)
        {
            double minDist = double.MaxValue;
            Tuple<Connector, Connector>? best = null!;
            foreach (var ca in consA)
            {
                foreach (var cb in consB)
                {
                    if (ca.Domain != cb.Domain || ca.ConnectorType != cb.ConnectorType)
                        continue;

                    double dist = ca.Origin.DistanceTo(cb.Origin);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        best = Tuple.Create(ca, cb);
                    }
                }
            }
            return best;
        }

        private bool CanConnect(Connector connectorA, Connector connectorB)
        {
            // The distance check is strict, so origins exactly ConnectorTolerance apart are
            // rejected.
            return connectorA.Domain == connectorB.Domain &&
                   connectorA.ConnectorType == connectorB.ConnectorType &&
                   connectorA.Origin.DistanceTo(connectorB.Origin) < ConnectorTolerance;
        }

        private void Reconnect(Connector connectorA, Connector connectorB)
        {
            if (CanConnect(connectorA, connectorB))
                connectorA.ConnectTo(connectorB);
        }

        private void AlignClosestConnectorToPoint(FamilyInstance instance, XYZ targetPoint)
        {
            var connectors = GetAllConnectors(instance);
            if (connectors.Count == 0)
                return;

            // Example: a target of (1,0,0) and a nearest connector at (0.8,0,0) move the instance
            // by (0.2,0,0).
            var closestConnector = connectors.OrderBy(connector => connector.Origin.DistanceTo(targetPoint)).First();
            var translation = targetPoint - closestConnector.Origin;
            if (translation.IsZeroLength())
                return;

            ElementTransformUtils.MoveElement(_doc, instance.Id, translation);
        }

        /// <summary>
        /// Copies the connectors into a new list; an instance without an MEP model or connector
        /// manager yields an empty list.
        /// </summary>
        private List<Connector> GetAllConnectors(FamilyInstance fi)
        {
            if (fi.MEPModel?.ConnectorManager == null)
                return new List<Connector>();

            var fixedList = new List<Connector>();
            fixedList.AddRange(fi.MEPModel.ConnectorManager.Connectors.Cast<Connector>());
            return fixedList;
        }

        /// <summary>
        /// Same as GetAllConnectors but leaves out connectors whose Description is "PB", ignoring
        /// case.
        /// </summary>
        private List<Connector> GetNonPbConnectors(FamilyInstance fi)
        {
            if (fi.MEPModel?.ConnectorManager == null)
                return new List<Connector>();

            var fixedList = new List<Connector>();
            fixedList.AddRange(fi.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Where(c => !string.Equals(c.Description, "PB", StringComparison.OrdinalIgnoreCase)));
            return fixedList;
        }

        /// <summary>
        /// Returns the first symbol in the instance's family whose normalized name contains the
        /// normalized target name. Because this is a substring test, target "A" also matches "AB".
        /// Throws when no symbol matches.
        /// </summary>
        private FamilySymbol FindTargetSymbol(FamilyInstance fi, TypeApplyOptions options)
        {
            foreach (var symbolId in fi.Symbol.Family.GetFamilySymbolIds())
            {
                if (_doc.GetElement(symbolId) is not FamilySymbol symbol)
                    continue;

                if (NormalizeName(symbol.Name).Contains(NormalizeName(options.TargetTypeName)))
                    return symbol;
            }

            throw new InvalidOperationException($"目標タイプが見つかりません: {options.TargetTypeName}");
        }

        private string NormalizeName(string s)
        {
            return s.Replace("　", " ").Trim().ToUpperInvariant();
        }
    }
}
