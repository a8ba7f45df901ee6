/*
 * Runs an interactive stretch of a busduct route in Revit. The user picks a reference plane or
 * grid, then a planar face on the part being moved, and the offset between the two becomes a move
 * vector limited to the allowed axes of a busduct's primary connector. ExecuteSingle handles one
 * busduct, and ExecuteMultiple handles a grouped run that has connector bases between its ends.
 * Both rebuild the route polyline from the connector bases with the move applied. Outside click
 * mode they preview two variants, offset by the route length in opposite directions, and the user
 * picks one. One final transaction then deletes what lies in the chosen corridor, creates new
 * components along it and removes the old pieces.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Models.Geometry;
using ObteRo.Models.StructuralComponent;
using ObteRo.SelectFilter;
using ObteRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Models.Routing.Stretch
{
    /// <summary>
    /// Coordinates the pick-and-stretch workflow and holds no per-call state of its own, apart from
    /// what it pushes into the shared connector factory.
    /// </summary>
    internal class SurfaceStretchService
    {
        /// <summary>
        /// Shared stretch engine that supplies axis checks, plane classification, destination
        /// computation, path points, component creation and pair deletion.
        /// </summary>
        private readonly BusductStretchService _core;
        /// <summary>
        /// The factories are shared with the rest of the routing code, so deletions made through
        /// them here also update the collections that ExecuteMultiple scans.
        /// </summary>
        private readonly BusDuctFactory _busDuctFactory;
        private readonly ConnectorFactory _connectorFactory;

        /// <summary>
        /// Built once in the constructor and handed to both the focus and preview services, so any
        /// tolerance set here applies to both of them and to the final corridor deletion.
        /// </summary>
        private readonly StretchParameters _parameters;

        /// <summary>
        /// Only used to build the corridor service below.
        /// </summary>
        private readonly StretchGeometry _geometryService;
        private readonly FocusPolylineService _focusService;
        /// <summary>
        /// Supplies the anchor ids that must survive, the corridor intersection test and the
        /// polyline-based collection of deletable elements.
        /// </summary>
        private readonly PreviewFocusSupportService _corridorService;
        private readonly PreviewService _previewService;

        public SurfaceStretchService(
            BusductStretchService core,
            BusDuctFactory busDuctFactory,
            ConnectorFactory connectorFactory
        )
        {
            _core = core;
            _busDuctFactory = busDuctFactory;
            _connectorFactory = connectorFactory;

            // The first two values come to 10/25.4 ≈ 0.394 and 2.5/25.4 ≈ 0.098. A cosine
            // tolerance of 0.999 admits directions within about 2.6 degrees of each other.
            _parameters = new StretchParameters(
                previewFocusTolFt: 1.0 / 25.4 * 10,
                dupCleanupTolFt: 1.0 / 25.4 * 2.5,
                deltaChangedTolFt: 2.0 / RevitUnitConstants.FeetToMillimeter,
                colinearCosTol: 0.999
            );

            _geometryService = new StretchGeometry();
            _focusService = new FocusPolylineService(_parameters);

            _corridorService = new PreviewFocusSupportService(
                _busDuctFactory,
                _connectorFactory,
                _geometryService
            );

            // The preview service receives the same core, factories, corridor service and
            // parameters, so its preview geometry is built with the same rules as the final
            // creation.
            _previewService = new PreviewService(
                _core,
                _busDuctFactory,
                _connectorFactory,
                _corridorService,
                _parameters
            );
        }

        // ---- Highlight OGS
        private OverrideGraphicSettings BuildHighlightOgs()
        {
            // A fixed style of thick lines, 30% surface transparency and a single line color, used
            // by both execute paths for the temporary highlight.
            var ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineWeight(8);
            ogs.SetSurfaceTransparency(30);
            ogs.SetProjectionLineColor(new Autodesk.Revit.DB.Color(199, 21, 133));
            return ogs;
        }

        private IList<ElementId> GetHighlightIdsSingle(BusDuct? selectedBusduct)
        {
            // A null busduct yields an empty list, so the highlight scope is still created but
            // marks nothing.
            return selectedBusduct is null
                ? new List<ElementId>()
                : [selectedBusduct.FamilyInstance.Id];
        }

        private IList<ElementId> GetHighlightIdsMultiple(IEnumerable<BusDuct?>? selectedBusducts)
        {
            // A null sequence gives an empty list, and Distinct keeps a busduct listed twice from
            // producing the same id twice.
            return selectedBusducts?.Select(busDuct => busDuct.FamilyInstance.Id).Distinct().ToList() ?? new List<ElementId>();
        }

        public bool ExecuteSingle(
            Element stretchElement,
            BusDuct selectedBusduct,
            ConnectorBase upstreamConnectorBase,
            ConnectorBase downstreamConnectorBase,
            List<ConnectorBase> upstreamAllConnectorBases,
            List<ConnectorBase> downstreamAllConnectorBases,
            Func<bool> getIsClickMode,
            Func<double> getRouteLengthMm
        )
        {
            // The allowed axes come from the two end connector bases. If neither axis is allowed,
            // the method stops before any pick or transaction takes place.
            var (allowU, allowV) = _core.GetAllowedAxes(upstreamConnectorBase, downstreamConnectorBase);
            if (!allowU && !allowV)
            {
                TaskDialog.Show("注意", "ストレッチが出来ないルートが選択されました。");
                return false;
            }

            var doc = RevitApi.Doc;
            var view = doc.ActiveView;

            // Declared with using, so the highlight lasts through every pick and both transactions
            // and is disposed when the method returns by any path.
            using var highlight = new TemporaryHighlightScope(
                doc,
                view,
                GetHighlightIdsSingle(selectedBusduct),
                BuildHighlightOgs()
            );

            // 基準平面/Grid（準備）
            if (!_core.TryPickAlignmentPlaneOrGrid(out var startPt, out var refDir, out var pickedAlignmentKind))
                return false;

            // 2) 基準面 PickObject（準備）
            PlanarFace baseFace;
            // The clicked point on the base face becomes the point that is moved onto the
            // reference plane or grid.
            XYZ baseLinePt;
            BusductStretchService.PrincipalPlaneType basePlaneKind;
            BusductStretchService.PrincipalPlaneType refPlaneKind;

            // The user can press ESC at the pick, and the catch below turns that cancellation into
            // a false return without showing a dialog.
            try
            {
                // The filter restricts the pick to faces of the element being stretched.
                var pickedBase = RevitApi.Uidoc.Selection.PickObject(
                    ObjectType.PointOnElement,
                    new FaceOfElementSelectionFilter(RevitApi.Doc, stretchElement.Id),
                    "ストレッチ元の基準面の『合わせたい位置』をクリック"
                );

                var baseElem = RevitApi.Doc.GetElement(pickedBase);
                // Only planar faces give a single normal to classify, so curved faces are
                // rejected.
                if (baseElem?.GetGeometryObjectFromReference(pickedBase) is not PlanarFace planar)
                {
                    TaskDialog.Show("注意", "平面フェースを選択してください。");
                    return false;
                }
                baseFace = planar;
                baseLinePt = pickedBase.GlobalPoint;

                if (baseElem is null) return false;

                // FaceNormal is in the element's own geometry space, so it is moved into world
                // space before it is compared with the reference direction.
                var baseWt = _core.GetWorldTransform(baseElem);
                var baseNormalWorld = baseWt.OfVector(baseFace.FaceNormal).Normalize();

                var t = selectedBusduct.PrimaryConnector.CoordinateSystem;

                // Both normals are classified in the frame of the busduct's primary connector, so
                // the XY/YZ/XZ result depends on that connector's orientation and not on the model
                // axes.
                basePlaneKind = _core.ClassifyPrincipalPlaneFromNormalInLocal(baseNormalWorld, t);
                refPlaneKind = _core.ClassifyPrincipalPlaneFromNormalInLocal(refDir, t);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return false;
            }

            // The move is only defined when the base face and the reference are the same kind of
            // principal plane. A face classed XY paired with a reference classed YZ is rejected.
            if (basePlaneKind != refPlaneKind)
            {
                TaskDialog.Show("注意", $"選択した基準面（{basePlaneKind}）と参照面（{refPlaneKind}）が異なる面です。XY / YZ / XZ の同一組合せで選択してください。");
                return false;
            }

            // BasisX and BasisY of the primary connector frame are the only directions along which
            // the destination may be resolved.
            var beam = selectedBusduct.PrimaryConnector.CoordinateSystem;
            var allowedU = beam.BasisX.Normalize();
            var allowedV = beam.BasisY.Normalize();

            // Gives dest, the move vector from the picked base point toward the reference,
            // restricted to the allowed axes. On failure the core supplies the message text shown
            // to the user.
            if (!_core.TryComputeDestination(baseLinePt, refDir, startPt, allowedU, allowedV, allowU, allowV, out var dest, out var error))
            {
                TaskDialog.Show("注意", error);
                return false;
            }

            // ---- 経路（コネクタから生成）
            var upstreamPickConnectorBases = _core.GetPickConnectorBases(upstreamAllConnectorBases);
            // At least two pick connector bases are needed on each side, and the last one on each
            // side is used below as the route's end connector.
            var downstreamPickConnectorBases = _core.GetPickConnectorBases(downstreamAllConnectorBases);
            if (upstreamPickConnectorBases.Count < 2 || downstreamPickConnectorBases.Count < 2)
            {
                TaskDialog.Show("注意", "ストレッチに必要な接続部材が不足しています。");
                return false;
            }

            // Set before any path is built or component is created: the upstream end uses the
            // secondary connector and the downstream end uses the primary one.
            _connectorFactory.SetFirstSelectedConnector(upstreamPickConnectorBases[^1].SecondaryConnector);
            _connectorFactory.SetFinalSelectedConnector(downstreamPickConnectorBases[^1].PrimaryConnector);

            // Builds one polyline for a given move. The upstream list is reversed in place, then
            // followed by the downstream points in their returned order, and the connector types
            // are dropped.
            List<XYZ> BuildPath(XYZ move)
            {
                var (upPts, downPts) = _core.GetConnectionPoints(upstreamPickConnectorBases, downstreamPickConnectorBases, move);
                var points = new List<XYZ>(upPts.Count + downPts.Count);

                upPts.Reverse();
                foreach (var (_, p) in upPts) points.Add(p);
                foreach (var (_, p) in downPts) points.Add(p);

                return points;
            }

            // dlAbs and longOvershootFt stay null and zero in click mode or when the route length
            // is zero. In those cases no long variants are built.
            XYZ? dlAbs = null;
            double longOvershootFt = 0.0;

            if (!getIsClickMode())
            {
                // The length comes in millimetres and only its magnitude is used, so -300 and 300
                // give the same overshoot once divided by FeetToMillimeter.
                var W = getRouteLengthMm();
                if (Math.Abs(W) > 1e-9)
                {
                    longOvershootFt = Math.Abs(W) / RevitUnitConstants.FeetToMillimeter;

                    // The overshoot runs along the move itself. If the move is zero, it falls back
                    // to whichever connector axis is closest to the reference direction, with ties
                    // going to U.
                    if (dest.GetLength() > 1e-9)
                    {
                        dlAbs = dest.Normalize();
                    }
                    else
                    {
                        var rd = refDir.Normalize();
                        dlAbs = Math.Abs(rd.DotProduct(allowedU)) >= Math.Abs(rd.DotProduct(allowedV)) ? allowedU : allowedV;
                    }
                }
            }

            // relShortM0 is the path at exactly dest. relLongN0 and relLongP0 add the overshoot
            // against and along dlAbs, and without an overshoot relLongN0 is the same list as
            // relShortM0.
            var relShortM0 = BuildPath(dest);
            List<XYZ>? relLongP0 = null;
            List<XYZ> relLongN0 = relShortM0;

            if (!getIsClickMode() && dlAbs != null && longOvershootFt > 0.0)
            {
                relLongN0 = BuildPath(dest - dlAbs * longOvershootFt);
                relLongP0 = BuildPath(dest + dlAbs * longOvershootFt);
            }

            // 焦点ポリライン
            var relShortFocus = _focusService.BuildFocusPolylineFromDelta(relLongN0, relShortM0);
            var relLongFocus = relLongP0 != null ? _focusService.BuildFocusPolylineFromDelta(relLongP0, relShortM0) : null;

            // In click mode no preview runs, so this default is the final path.
            List<XYZ> relToUse = relLongN0;

            if (!getIsClickMode())
            {
                // The preview runs in its own transaction, which is committed or rolled back
                // before the final one opens, because Revit allows only one open transaction per
                // document. On cancel, the rollback discards the preview and the method returns
                // false.
                using var t = new Transaction(doc, "Stretch (preview groups)");
                t.Start();

                // On success, relToUse is replaced by the variant the user clicked.
                if (!_previewService.TryPreviewPickShortOrLong(doc, relLongN0, relLongP0, relShortFocus, relLongFocus, "確定したい側（短/長）のグループをクリックしてください。（ESCで中止）", out relToUse))
                {
                    t.RollBack();
                    return false;
                }
                t.Commit();
            }

            // ---- 最終確定：削除 → 生成 → PairDelete → BusDuct削除
            using (var t = new Transaction(RevitApi.Doc, Enum.GetName(SwitchStatus.StretchHD)))
            {
                t.Start();

                // The last pick connector base on each side anchors the route ends, and their
                // elements are kept out of every deletion below.
                var upstreamPickConnectorBase = upstreamPickConnectorBases[^1];
                var downstreamPickConnectorBase = downstreamPickConnectorBases[^1];

                var anchorProtectIds = _corridorService.GetAnchorProtectIds(upstreamPickConnectorBase, downstreamPickConnectorBase);

                // The wider of the two tolerances sets the corridor width; with the constructor
                // values that is the 0.394 figure.
                var tol = Math.Max(_parameters.PreviewFocusTolFt, _parameters.DupCleanupTolFt);
                var deleteIds = _corridorService.CollectDeletablesAlongPolyline(relToUse, anchorProtectIds, tol);

                {
                    // The grabbed busduct is added only if it lies in the corridor, is not an
                    // anchor and is not already listed, so no id is passed to Delete twice from
                    // here.
                    var fi = selectedBusduct?.FamilyInstance;
                    if (fi != null &&
                        !anchorProtectIds.Contains(fi.Id) &&
                        _corridorService.IntersectsFocusCorridor(fi, relToUse, tol) &&
                        !deleteIds.Contains(fi.Id))
                    {
                        deleteIds.Add(fi.Id);
                    }
                }

                // Deletion comes before creation, so the new components are not picked up by the
                // corridor search.
                if (deleteIds.Count > 0)
                    doc.Delete(deleteIds);

                // 生成も相対座標でOK（同一原点なら絶対でも可）
                _core.CreateComponentFromStretchPath(relToUse);

                // ペア削除（確定側Connector参照）
                _core.DeleteComponents(upstreamPickConnectorBases, downstreamPickConnectorBases);

                // Returning here leaves the transaction uncommitted, so disposing it rolls back
                // the deletions and creation above.
                if (selectedBusduct is null) return false;

                var fi2 = selectedBusduct.FamilyInstance;
                // The busduct may already have been removed by the corridor deletion.
                // IsValidObject is then false and the factory delete is skipped.
                if (fi2 != null && fi2.IsValidObject)
                {
                    _busDuctFactory.Delete(selectedBusduct);
                }

                t.Commit();
                return true;
            }
        }
        /// <summary>
        /// Same flow as ExecuteSingle, but the base face may belong to any selected busduct, and
        /// the connector bases lying between the group ends are moved and rebuilt as well.
        /// </summary>
        public bool ExecuteMultiple(
            List<BusDuct> selectedBusducts,
            List<List<BusDuct>> groupedBusducts,
            ConnectorBase upstreamConnectorBase,
            ConnectorBase downstreamConnectorBase,
            List<ConnectorBase> upstreamAllConnectorBases,
            List<ConnectorBase> downstreamAllConnectorBases,
            Func<bool> getIsClickMode,
            Func<double> getRouteLengthMm
        )
        {
            var (allowU, allowV) = _core.GetAllowedAxes(upstreamConnectorBase, downstreamConnectorBase);
            if (!allowU && !allowV)
            {
                TaskDialog.Show("注意", "ストレッチが出来ないルートが選択されました。");
                return false;
            }

            var doc = RevitApi.Doc;
            var view = doc.ActiveView;

            using var highlight = new TemporaryHighlightScope(
                doc,
                view,
                GetHighlightIdsMultiple(selectedBusducts),
                BuildHighlightOgs()
            );

            // 基準平面/Grid（準備）
            if (!_core.TryPickAlignmentPlaneOrGrid(out var startPt, out var refDir, out var pickedAlignmentKind))
                return false;

            // ---- 基準面（選択中のバスダクトの面）を PickObject
            var connectorAllowedIds = new HashSet<ElementId>(
                selectedBusducts.Select(busDuct => busDuct.FamilyInstance.Id)
            );

            // baseBusDuct is whichever selected busduct owns the clicked face, and its primary
            // connector frame supplies the allowed axes.
            PlanarFace baseFace;
            BusDuct baseBusDuct;
            XYZ baseLinePt;
            XYZ baseNormalWorld;
            BusductStretchService.PrincipalPlaneType basePlaneKind;
            BusductStretchService.PrincipalPlaneType refPlaneKind;

            try
            {
                // The filter allows faces of any selected busduct, and the id is checked again
                // after the pick.
                var pickedBase = RevitApi.Uidoc.Selection.PickObject(
                    ObjectType.PointOnElement,
                    new FaceOfElementsSelectionFilter(RevitApi.Doc, connectorAllowedIds),
                    "基準となる面（選択中のバスダクトの面）をクリック"
                );

                var baseElem = RevitApi.Doc.GetElement(pickedBase);
                if (baseElem is null || !connectorAllowedIds.Contains(baseElem.Id))
                {
                    TaskDialog.Show("注意", "選択された面は、選択中のバスダクトではありません。");
                    return false;
                }

                // Only planar faces give a single normal to classify, so curved faces are
                // rejected.
                if (baseElem?.GetGeometryObjectFromReference(pickedBase) is not PlanarFace planar)
                {
                    TaskDialog.Show("注意", "平面フェースを選択してください。");
                    return false;
                }

                baseFace = planar;

                // Maps the picked element back to its BusDuct wrapper, whose connector frame is
                // needed for classification and for the axes.
                baseBusDuct = _busDuctFactory.GetBusductByElement(baseElem);
                if (baseBusDuct is null)
                {
                    TaskDialog.Show("注意", "基準面の取得に失敗しました。");
                    return false;
                }

                baseLinePt = pickedBase.GlobalPoint;

                // FaceNormal is in the element's own geometry space, so it is moved into world
                // space before it is compared with the reference direction.
                var baseWt = _core.GetWorldTransform(baseElem);
                baseNormalWorld = baseWt.OfVector(baseFace.FaceNormal).Normalize();

                var t = baseBusDuct.PrimaryConnector.CoordinateSystem;

                // Both normals are classified in the frame of the base busduct's primary
                // connector, so the plane kinds depend on that connector's orientation.
                basePlaneKind = _core.ClassifyPrincipalPlaneFromNormalInLocal(baseNormalWorld, t);
                refPlaneKind = _core.ClassifyPrincipalPlaneFromNormalInLocal(refDir, t);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return false;
            }

            // 平面同士チェック：XY/YZ/XZ が異なるなら中止
            if (basePlaneKind != refPlaneKind)
            {
                TaskDialog.Show("注意", $"選択した基準面（{basePlaneKind}）と参照面（{refPlaneKind}）が異なる面です。XY / YZ / XZ の同一組合せで選択してください。");
                return false;
            }

            // Beyond matching plane kinds, the face normal and the reference direction must be
            // within about 8 degrees of parallel, since |cos| must be at least 0.99. Either sign
            // passes.
            if (Math.Abs(refDir.Normalize().DotProduct(baseNormalWorld.Normalize())) < 0.99)
            {
                TaskDialog.Show("注意", "選択した面どうしが平行ではありません。平行な組合せで選択してください。");
                return false;
            }

            // BasisX and BasisY of the base busduct's connector frame are the only directions
            // along which the destination may be resolved.
            var beam = baseBusDuct!.PrimaryConnector.CoordinateSystem;
            var allowedU = beam.BasisX.Normalize();
            var allowedV = beam.BasisY.Normalize();

            // Gives dest, the move vector from the picked base point toward the reference,
            // restricted to the allowed axes. On failure the core supplies the message text shown
            // to the user.
            if (!_core.TryComputeDestination(baseLinePt, refDir, startPt, allowedU, allowedV, allowU, allowV, out var dest, out var error))
            {
                TaskDialog.Show("注意", error);
                return false;
            }

            // As in ExecuteSingle, dlAbs and longOvershootFt stay null and zero in click mode or
            // when the route length is zero.
            XYZ? dlAbs = null;
            double longOvershootFt = 0.0;

            if (!getIsClickMode())
            {
                var W = getRouteLengthMm();
                if (Math.Abs(W) > 1e-9)
                {
                    // Only the magnitude of the millimetre length is used, divided by
                    // FeetToMillimeter to give the overshoot.
                    longOvershootFt = Math.Abs(W) / RevitUnitConstants.FeetToMillimeter;

                    if (dest.GetLength() > 1e-9)
                    {
                        dlAbs = dest.Normalize();
                    }
                    else
                    {
                        // Unlike ExecuteSingle, the zero-move fallback only considers axes that
                        // are actually allowed, and picks the one with the largest |dot| with the
                        // reference direction.
                        var rd = refDir.Normalize();
                        var cands = new List<(XYZ axis, double score)>();
                        if (allowU) cands.Add((allowedU, Math.Abs(rd.DotProduct(allowedU))));
                        if (allowV) cands.Add((allowedV, Math.Abs(rd.DotProduct(allowedV))));

                        if (cands.Count == 0)
                        {
                            TaskDialog.Show("注意", "ストレッチ可能な軸がありません。");
                            return false;
                        }

                        if (cands.Count > 0)
                            dlAbs = cands.OrderByDescending(c => c.score).First().axis;
                    }
                }
            }

            // The route ends are the first busduct of the first group and the last busduct of the
            // last group.
            var upstreamBusDuct = groupedBusducts[0][0];
            var downstreamBusDuct = groupedBusducts[^1][^1];

            // Whether each end busduct already runs along the move, checked with a near-exact
            // tolerance of 1e-9, changes how GetConnectionPoints places the end points.
            var isUpstreamParallel = upstreamBusDuct.GetDirection().IsParallelTo(dest, 1e-9);
            var isDonwStreamParallel = downstreamBusDuct.GetDirection().IsParallelTo(dest, 1e-9);

            // ---- 経路（コネクタから生成）
            var upstreamPickConnectorBases = _core.GetPickConnectorBases(upstreamAllConnectorBases);
            var downstreamPickConnectorBases = _core.GetPickConnectorBases(downstreamAllConnectorBases);
            if (upstreamPickConnectorBases.Count < 2 || downstreamPickConnectorBases.Count < 2)
            {
                TaskDialog.Show("注意", "ストレッチに必要な接続部材が不足しています。");
                return false;
            }

            // Connector bases lying between the two end busducts; each of them contributes moved
            // points and is deleted at the end.
            var betweenAll = _core.GetConnectorBasesBetween(upstreamBusDuct, downstreamBusDuct);

            // Set before any path is built or component is created: the upstream end uses the
            // secondary connector and the downstream end uses the primary one.
            _connectorFactory.SetFirstSelectedConnector(upstreamPickConnectorBases[^1].SecondaryConnector);
            _connectorFactory.SetFinalSelectedConnector(downstreamPickConnectorBases[^1].PrimaryConnector);

            List<XYZ> BuildPath(XYZ move)
            {
                // The upstream points are reversed in place and then followed by the points of
                // each between connector, in betweenAll order, and finally by the downstream
                // points.
                var (upPts, downPts) = _core.GetConnectionPoints(upstreamPickConnectorBases, downstreamPickConnectorBases, move, betweenAll, isUpstreamParallel, isDonwStreamParallel);
                var betweenPts = new List<(ConnectorBase.ConnectorBaseType, XYZ)>();

                foreach (var between in betweenAll)
                {
                    // The strategy is chosen by connector type, and each one turns its connector
                    // base and the move into moved points.
                    var strategy = StretchStrategyFactory.GetUpstreamStrategy(between.GetConnectorType());

                    betweenPts.AddRange(strategy.BuildBetweenPoints(between, move));
                }

                var points = new List<XYZ>();

                upPts.Reverse();
                foreach (var (_, p) in upPts) points.Add(p);
                foreach (var (_, p) in betweenPts) points.Add(p);
                foreach (var (_, p) in downPts) points.Add(p);

                return points;
            }

            // ---- ルート選定（+/-）

            var relShortM0 = BuildPath(dest);
            // relLongN0 gets no click-mode check here, but dlAbs and the overshoot are only set
            // outside click mode, so it matches ExecuteSingle.
            List<XYZ> relLongN0 = dlAbs != null && longOvershootFt > 0.0 ? BuildPath(dest - dlAbs * longOvershootFt) : relShortM0;
            List<XYZ>? relLongP0 = null;
            if (!getIsClickMode() && dlAbs != null && longOvershootFt > 0.0)
            {
                relLongP0 = BuildPath(dest + dlAbs * longOvershootFt);
            }

            // ---- 焦点ポリライン（端部消し用）
            var relShortFocus = _focusService.BuildFocusPolylineFromDelta(relLongN0, relShortM0);
            var relLongFocus = relLongP0 != null ? _focusService.BuildFocusPolylineFromDelta(relLongP0, relShortM0) : null;

            // ---- プレビューで「確定したい側」をクリックして決定
            List<XYZ> relToUse = relLongN0;

            // The preview runs in its own transaction, which closes before the final one. On
            // cancel it is rolled back and nothing is changed.
            if (!getIsClickMode())
            {
                using var t = new Transaction(doc, "Stretch (preview groups)");
                t.Start();

                if (!_previewService.TryPreviewPickShortOrLong(doc, relLongN0, relLongP0, relShortFocus, relLongFocus, "確定したい側（短/長）のグループをクリックしてください。（ESCで中止）", out relToUse))
                {
                    t.RollBack();
                    return false;
                }
                t.Commit();
            }

            // ---- 最終確定：削除 → 生成 → PairDelete → BusDuct削除
            using (Transaction t = new Transaction(RevitApi.Doc, Enum.GetName(SwitchStatus.StretchHD)))
            {
                t.Start();

                // The last pick connector base on each side anchors the route ends, and their
                // elements are protected from deletion.
                var upstreamPickConnectorBase = upstreamPickConnectorBases[^1];
                var downstreamPickConnectorBase = downstreamPickConnectorBases[^1];

                var anchorProtectIds = _corridorService.GetAnchorProtectIds(upstreamPickConnectorBase, downstreamPickConnectorBase);

                // The wider of the two tolerances sets the corridor width for every intersection
                // test below.
                var tol = Math.Max(_parameters.PreviewFocusTolFt, _parameters.DupCleanupTolFt);
                var deleteIds = new List<ElementId>();

                // Every connector and busduct known to the factories is tested against the
                // corridor, not only the selected ones. These first two loops add ids without
                // checking whether they are already listed.
                foreach (var item in _connectorFactory.Connectors)
                {
                    var fi = item.FamilyInstance;
                    if (fi == null) continue;
                    if (anchorProtectIds.Contains(fi.Id)) continue;
                    if (!_corridorService.IntersectsFocusCorridor(fi, relToUse, tol)) continue;

                    deleteIds.Add(fi.Id);
                }

                foreach (var item in _busDuctFactory.BusDucts)
                {
                    var fi = item.FamilyInstance;
                    if (fi == null) continue;
                    if (anchorProtectIds.Contains(fi.Id)) continue;
                    if (!_corridorService.IntersectsFocusCorridor(item.FamilyInstance, relToUse, tol)) continue;
                    deleteIds.Add(item.FamilyInstance.Id);
                }

                // The between connectors and selected busducts are tested as well, and ids that
                // are already listed are skipped.
                foreach (var item in betweenAll)
                {
                    var fi = item?.FamilyInstance;
                    if (fi == null || anchorProtectIds.Contains(fi.Id)) continue;
                    if (!_corridorService.IntersectsFocusCorridor(fi, relToUse, tol)) continue;
                    if (!deleteIds.Contains(fi.Id))
                        deleteIds.Add(fi.Id);
                }

                foreach (var item in selectedBusducts)
                {
                    var fi = item?.FamilyInstance;
                    if (fi == null || anchorProtectIds.Contains(fi.Id)) continue;
                    if (!_corridorService.IntersectsFocusCorridor(fi, relToUse, tol)) continue;
                    if (!deleteIds.Contains(fi.Id))
                        deleteIds.Add(fi.Id);
                }
                // Deletion comes before creation, so the new components are not caught by the
                // corridor search.
                if (deleteIds.Count > 0)
                    doc.Delete(deleteIds);

                // 生成も相対座標でOK（同一原点なら絶対でも可）
                _core.CreateComponentFromStretchPath(relToUse);

                // ペア削除（確定側Connector参照）
                _core.DeleteComponents(upstreamPickConnectorBases, downstreamPickConnectorBases);

                // 掴んだBusDuctをLoop削除
                foreach (var item in selectedBusducts)
                {
                    if (item == null)
                    {
                        t.RollBack();
                        return false;
                    }

                    var fi = item.FamilyInstance;
                    if (fi != null && fi.IsValidObject)
                    {
                        _busDuctFactory.Delete(item);
                    }
                }

                // The between connectors are cleared the same way through the connector factory,
                // and a null entry also rolls everything back.
                foreach (var item in betweenAll)
                {
                    if (item == null)
                    {
                        t.RollBack();
                        return false;
                    }

                    var fi = item.FamilyInstance;
                    if (fi != null && fi.IsValidObject)
                    {
                        _connectorFactory.Delete(item);
                    }
                }

                t.Commit();

                return true;
            }
        }
    }
}
