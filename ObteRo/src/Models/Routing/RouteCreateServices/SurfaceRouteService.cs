/*
 * Builds bus duct route segments in the active Revit document: the user picks a reference plane,
 * and the route is extended from a connector along one of its axes until it meets that plane.
 * CreateFirstRoute starts from the newest connector in the connector factory. CreateBusductRoute
 * and CreateNextBusductRoute start from a given connector: they first add a joiner toward the
 * plane hit and then run the bus duct from that joiner's exit. CreateNextRoute picks the start
 * connector for CreateNextBusductRoute. Each run records the factory list counts at the start and
 * trims the lists back on cancel or error. In length-input mode, short and long candidates are
 * previewed as groups inside a subtransaction, the user clicks one, and the previews are rolled
 * back before the chosen route is created.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Models.Guideline;
using ObteRo.Models.StructuralComponent;
using ObteRo.Utils;
using static ObteRo.Utils.RevitApi;

namespace ObteRo.Models.Routing.RouteCreateServices;

internal class SurfaceRouteService
{
    private readonly GuidelineFactory             guidelineFactory;
    private readonly BusDuctFactory               busDuctFactory;
    private readonly BusDuctConnectorFactory      busDuctConnectorFactory;
    private readonly ConnectorFactory             connectorFactory;
    /// <summary>
    /// The caller's list instance is stored as is. Its last element is the start point of every
    /// joiner, it feeds TryGetBackDirection, and it is passed to every CreateBusDuctAndPJ call.
    /// </summary>
    private readonly List<XYZ>              connectionPoints;
    /// <summary>
    /// Injected cleanup delegate. It is called only on the early ESC/null-plane exits of
    /// CreateBusductRoute and CreateNextBusductRoute; every other exit uses SafeClearGuides.
    /// </summary>
    private readonly Action                       clearGuides;
    private readonly SelectionService             selectionService;
    private readonly CreateRouteDirectionSlectService routeDirectionService;
    private readonly IntersectionService          intersectionService;
    private readonly ConnectorAxisService         connectorAxisService;
    private readonly RoutePreviewService          routePreviewService;
    
    /// <summary>
    /// Only stores references; no argument is checked for null here.
    /// </summary>
    public SurfaceRouteService(
        GuidelineFactory guidlineFactory,
        BusDuctFactory busDuctFactory,
        BusDuctConnectorFactory busDuctConnectorFactory,
        ConnectorFactory connectorFactory,
        List<XYZ> connectionPoints,
        Action clearGuides,
        SelectionService selectionService,
        CreateRouteDirectionSlectService routeSelectionService,
        IntersectionService intersectionService,
        ConnectorAxisService connectorAxisService,
        RoutePreviewService routePreviewService)
    {
        this.guidelineFactory = guidlineFactory;
        this.busDuctFactory = busDuctFactory;
        this.busDuctConnectorFactory = busDuctConnectorFactory;
        this.connectorFactory = connectorFactory;
        this.connectionPoints = connectionPoints;

        // 依存サービスの注入
        this.clearGuides = clearGuides;
        this.selectionService = selectionService;
        this.routeDirectionService = routeSelectionService;
        this.intersectionService = intersectionService;
        this.connectorAxisService = connectorAxisService;
        this.routePreviewService = routePreviewService;
    }

    /// <summary>
    /// Returns false when the user cancels or an exception occurs. Returns true when a route was
    /// created or when a warning dialog ended the run, so true does not guarantee new elements. If
    /// connectorFactory.Connectors is empty, indexing ^1 fails and the exception lands in the
    /// general catch below.
    /// </summary>
    public bool CreateFirstRoute(
        Func<bool> getIsClickMode,
        Func<double> getRouteLengthMm,
        Func<bool> getIsRouteAllocationEnabled)
    {

        // Uiapp comes from the statically imported RevitApi, so this always works on the document
        // that is active at call time.
        var doc = Uiapp.ActiveUIDocument.Document;
        // Taken before anything is created so that every exit path can trim both factory lists
        // back to these counts.
        var snap = TakeSnapshot();

        try
        {
            var connectors = connectorFactory.Connectors;
            // The route starts at the secondary connector of the newest entry, which is the open
            // end of the existing chain.
            var origin = connectors[^1].SecondaryConnector.Origin;

            // The mode and length are read once here, but getIsRouteAllocationEnabled is invoked
            // at each creation call, so its value is the one current at creation time.
            bool isClickMode = getIsClickMode();
            double routeLengthMm = getRouteLengthMm();

            // Candidate directions are taken from the newest connector in the factory, the same
            // one that supplies origin.
            XYZ[]     axes4_F = connectorAxisService.GetConnectorAxesXYZFromLatest(connectorFactory);

            // ① 面選択（参照ガイド面 or 平面）
            if (!selectionService.TryPickRefPlanePrecise(doc, out var plane))
            {
                RevertToSnapshot(snap);
                SafeClearGuides(doc);
                return false; // ESC
            }
            // A successful pick that still yields no plane is handled exactly like ESC.
            if (plane is null)
            {
                RevertToSnapshot(snap);
                SafeClearGuides(doc);
                return false;
            }

            // ② 交点計算
            var xform_F = connectors[^1].SecondaryConnector.CoordinateSystem;

            // Passes false and no preferred axis, whereas the other two creation methods pass true
            // and the back direction derived from connectionPoints.
            XYZ axisInit_F = routeDirectionService.ChooseAxisForPlane(axes4_F, plane, origin, false, null); // 面優先
            // The chosen direction is snapped onto the connector's own coordinate axes with
            // threshold 0.95, so the route runs along a connector axis.
            XYZ axisF      = connectorAxisService.SnapDirToAxes(axisInit_F, xform_F, 0.95);          // コネクタ軸に吸着

            // Failure here means no distance along axisF to the plane could be found. Nothing has
            // been created yet, so the method returns without reverting and without clearing
            // guides.
            if (!intersectionService.TryDistanceToPlaneAlong(origin, axisF, plane, out var distF))
            {
                TaskDialog.Show("注意", "選択した平面はガイド方向と平行で、交点を求められません。別の面を選択してください。");
                return true;
            }

            // ③ 生成処理
            if (isClickMode)
            {
                // 「クリック」モードは従来通り短縮（引数の入力長さは無視）
                var endPoint = origin + axisF * distF;
                // Creation and guide cleanup share one transaction, so they commit or fail
                // together. Example: origin (0,0,0), axisF (1,0,0), distF 10 give endPoint
                // (10,0,0) in feet.
                using (var t = new Transaction(doc, "FirstCreateRoute"))
                {
                    t.Start();
                    busDuctConnectorFactory.CreateBusDuctAndPJ(origin, endPoint, connectionPoints, null, getIsRouteAllocationEnabled());
                    guidelineFactory.ClearGuideLines();
                    t.Commit();
                }
                return true;
            }
            else
            {
                // 「入力長さ」モード：ユーザー入力を優先して候補点を生成
                double lengthFt = routeLengthMm / RevitUnitConstants.FeetToMillimeter; // mm → ft

                // lengthFt is the user's length converted from millimetres to internal feet. An
                // empty result is treated as the case where the length would reverse the build
                // direction, and the run stops with only a dialog.
                var candidates = routeDirectionService.BuildCandidates(origin, axisF, distF, lengthFt);
                if (candidates.Count == 0)
                {
                    TaskDialog.Show("注意", "入力長さにより作成方向が反転するため中断しました。正方向になるよう長さを調整してください。");
                    return true;
                }

                // 面の“どっち側”か分からないので、常に短い方を既定値に（同長問答は既定=短）
                int idxDefault = (candidates.Count == 1 || candidates[0].distEpsSigned <= candidates[1].distEpsSigned) ? 0 : 1;
                // The default is the candidate with the smaller distEpsSigned, and ties go to
                // index 0. Example: values 2.0 and 5.0 give idxDefault 0 and idxAlt 1. Values 5.0
                // and 2.0 give idxDefault 1 and idxAlt 0. A single candidate gives 0 for both.
                int idxAlt     = (candidates.Count == 1 || idxDefault == 1) ? 0 : 1;

                var primaryPoint   = candidates[idxDefault].pt;
                // Stays null when there is one candidate, so only one preview group is built and
                // the alternate ids passed to the picker stay null.
                var secondaryPoint = (candidates.Count >= 2) ? candidates[idxAlt].pt : null;

                // 候補ごとのグループをプレビュー用に生成
                using (var t = new Transaction(doc, "FirstCreateRoute (preview groups)"))
                {
                    t.Start();

                    // Previews live in this subtransaction so they can be discarded while the
                    // outer transaction stays open for the real creation.
                    using (var tx = new SubTransaction(doc))
                    {
                        tx.Start();

                        // 第1候補：プレビュー＋グループ
                        var (idsMain, gidMain) = routePreviewService.CreatePreviewAndGroup(routePreviewService.ClonePreviewFactory(busDuctFactory, connectorFactory, busDuctConnectorFactory.HdLengthRule), origin, primaryPoint, getIsRouteAllocationEnabled());

                        // These stay null unless a second candidate exists, and the picker
                        // receives them as null.
                        HashSet<ElementId>? idsAlt = null;
                        ElementId? gidAlt = null;
                        if (secondaryPoint is not null)
                        {
                            // Each candidate gets its own factory clone from ClonePreviewFactory,
                            // not the live busDuctFactory. It shares the same origin as the
                            // primary preview, and only the end point differs.
                            var (idsA, gidA) = routePreviewService.CreatePreviewAndGroup(routePreviewService.ClonePreviewFactory(busDuctFactory, connectorFactory, busDuctConnectorFactory.HdLengthRule), origin, secondaryPoint, getIsRouteAllocationEnabled());
                            idsAlt = idsA;
                            gidAlt = gidA;
                        }

                        // 短/長のどちらか、クリックした側のグループ or 部材を採用
                        var uidoc = Uiapp.ActiveUIDocument;
                        // A false return means ESC. The inner subtransaction is rolled back before
                        // the outer transaction, because a Revit subtransaction must be finished
                        // before its parent transaction ends.
                        if (!selectionService.TryPickGroupOrMemberWithPoint(
                                uidoc,
                                gidMain, gidAlt,
                                idsMain, idsAlt,
                                "確定したい側（短/長）のグループまたはその部材をクリックしてください。（ESCで中止）",
                                out var picked))
                        {
                            tx.RollBack();
                            t.RollBack();
                            RevertToSnapshot(snap);
                            SafeClearGuides(doc);
                            return false; // ESC
                        }

                        // Removes both preview groups before the real bus duct is created, so the
                        // final elements never coexist with the previews.
                        tx.RollBack(); // プレビュー削除

                        // 採用側のバスダクト長を採用（アルト側がクリックされたらアルトを採用）
                        bool usePrimary = !(gidAlt is not null && picked.picked == gidAlt && secondaryPoint is not null);
                        var finalPoint = usePrimary ? primaryPoint : secondaryPoint!;

                        // 確定したい寸法でバスダクト本生成
                        busDuctConnectorFactory.CreateBusDuctAndPJ(origin, finalPoint, connectionPoints, null, getIsRouteAllocationEnabled());
                        // The subtransaction has already been rolled back, so the bus duct and
                        // this cleanup belong to the outer transaction t and are committed with it
                        // below.
                        guidelineFactory.ClearGuideLines();
                    }

                    t.Commit();
                }
                return true;
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Revit raises this exception when a pick is cancelled with ESC. Any open transaction
            // has already been disposed by its using block, so only the factory lists and guides
            // are restored here.
            RevertToSnapshot(snap); // キャンセルはロールバック
            SafeClearGuides(doc);
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure restores state the same way, then shows the full exception text.
            RevertToSnapshot(snap);
            SafeClearGuides(doc);
            TaskDialog.Show("Error", ex.ToString());
            return false;
        }
    }

    /// <summary>
    /// Starts from the supplied connector. A joiner is first drawn from the last connection point
    /// toward the forward plane hit. The bus duct then runs from the new joiner's exit along its
    /// snapped axis to the same plane. Return values follow CreateFirstRoute.
    /// </summary>
    public bool CreateBusductRoute(
        Func<bool> getIsClickMode,
        Func<double> getRouteLengthMm,
        Func<bool> getIsRouteAllocationEnabled,
        Connector busductConnector)
    {

        var doc = Uiapp.ActiveUIDocument.Document;
        var snap = TakeSnapshot();

        try
        {
            var origin = busductConnector.Origin;
            // Axes come from the supplied connector, not from the newest factory entry as in
            // CreateFirstRoute.
            XYZ[] ax = connectorAxisService.GetConnectorAxesXYZ(busductConnector);
            // May be null when connectionPoints cannot give a back direction. It is passed to both
            // ChooseAxisForPlane calls.
            XYZ? preferredAxis = routeDirectionService.TryGetBackDirection(connectionPoints);

            // ① 参照ガイド面 or 平面
            if (!selectionService.TryPickRefPlanePrecise(doc, out var plane))
            {
                // Nothing has been created yet, so only guides are cleared and no revert is done.
                clearGuides(); // Clear引数で外から注入
                return false; // ESC
            }
            if (plane is null)
            {
                clearGuides();
                return false;
            }

            // ② 進行方向に対してちょうど前方を使う交点
            XYZ axisInit = routeDirectionService.ChooseAxisForPlane(ax, plane, origin, true, preferredAxis);
            // signedWasParallel tells the parallel case apart from other misses. Only the parallel
            // case shows a dialog; any other miss returns true silently.
            if (!intersectionService.IntersectLinePlaneForward(origin, axisInit, plane, out var hitPoint, out var signedWasParallel))
            {
                if (signedWasParallel)
                {
                    TaskDialog.Show("交点なし", "ガイド方向と面が平行のため、前方交点が求められません。");
                }
                return true;
            }

            // ③ バスダクト作成
            using (var t = new Transaction(doc, "LoopCreateRoute"))
            {
                t.Start();
                // 直前バスダクト方向を元に直交軸へ吸着する
                var lastPointXt = connectionPoints[^1];
                var vXt = hitPoint - lastPointXt;
                // This length is kept so the snapped end point lies at the same distance from the
                // start as the raw hit point.
                double lenXt = vXt.GetLength();

                var bt_xform = busductConnector.CoordinateSystem;
                // The offset is normalized only when its length exceeds 1e-9, and a near-zero
                // vector is passed unchanged. A null result means no principal axis of the
                // connector matched at threshold 0.95.
                XYZ? snappedXt = connectorAxisService.SnapDirectionToPrincipalAxes(lenXt > 1e-9 ? vXt / lenXt : vXt, bt_xform.BasisX, bt_xform.BasisY, bt_xform.BasisZ, 0.95);
                // Example: lastPointXt (0,0,0) and hitPoint (10,0.5,0) give lenXt ≈ 10.0125. If
                // the direction snaps to BasisX (1,0,0), endPointXt is (10.0125,0,0). The length
                // is kept rather than projecting onto the axis.
                XYZ endPointXt = snappedXt is null ? hitPoint : lastPointXt + snappedXt * lenXt;

                using (var subT = new SubTransaction(doc))
                {
                    // The joiner is built inside this subtransaction so it can be undone without
                    // losing the outer transaction.
                    subT.Start();

                    connectorFactory.CreateJoiner(lastPointXt, endPointXt, busductConnector);
                    // ConvertUnit is applied at the joiner end right away. ConvertUnitAfterCommit
                    // runs again with the same point after the bus duct exists.
                    busDuctConnectorFactory.ConvertUnit(endPointXt);

                    // 次ターゲットコネクタ直前の方向を求める
                    var currJoiner = connectorFactory.Connectors[^1];
                    // Read after CreateJoiner, so it uses whatever that call left as the last
                    // connector. This point is the start of the bus duct.
                    var start_C = currJoiner.SecondaryConnector.Origin; // 次ターゲットコネクタのOriginポイント
                    XYZ[] axisXd_C = connectorAxisService.GetConnectorAxesXYZFromLatest(connectorFactory); // 4方向取得
                    // Uses true and preferredAxis like the first axis choice, this time from the
                    // newest connector's axes and origin.
                    XYZ axisBT = routeDirectionService.ChooseAxisForPlane(axisXd_C, plane, start_C, true, preferredAxis); // transformと距離関数に使うのでフィルター済
                    // ③´ 吸着：現在ジョイナーの座標系で最も近い主軸に
                    XYZ axisBound = connectorAxisService.SnapDirToAxes(axisBT, currJoiner.SecondaryConnector.CoordinateSystem, 0.95);

                    // ④ 平面との交点（距離）
                    if (!intersectionService.TryDistanceToPlaneAlong(start_C, axisBound, plane, out var distBound))
                    {
                        // The joiner is undone and the lists trimmed. The outer transaction is
                        // still committed, but it now holds only the guide cleanup.
                        subT.RollBack();
                        RevertToSnapshot(snap);
                        guidelineFactory.ClearGuideLines();
                        t.Commit();
                        return true;
                    }
                    
                    // ⑤ 作成
                    if (getIsClickMode())
                    {
                        // クリックモード：これまで通りの短縮（入力長さは無視）
                        var endPoint = start_C + axisBound * distBound;
                        // The joiner is committed into t before the bus duct is built. Regenerate
                        // makes its connector positions current before they are read again below.
                        subT.Commit();
                        doc.Regenerate();

                        // Re-read after regeneration instead of reusing start_C, so the bus duct
                        // starts at the connector's updated origin.
                        var cnrt = connectorFactory.Connectors[^1].SecondaryConnector.Origin;
                        busDuctConnectorFactory.CreateBusDuctAndPJ(
                            cnrt,
                            endPoint,
                            connectionPoints,
                            null,
                            getIsRouteAllocationEnabled()
                        );

                        // Regenerates again so the connector origins read by
                        // ConvertUnitAfterCommit reflect the new bus duct.
                        doc.Regenerate();

                        ConvertUnitAfterCommit(endPointXt);

                            // Guide cleanup shares the transaction with the route, so both commit
                            // together.
                            guidelineFactory.ClearGuideLines();
                            t.Commit();
                        return true;
                    }
                    else
                    {
                        // 入力長さモード：ユーザー入力を優先して候補点を生成
                        double lengthFt = getRouteLengthMm() / RevitUnitConstants.FeetToMillimeter; // mm → ft

                        // Candidates are measured from the joiner's exit start_C, not from the
                        // original connector origin.
                        var candidates = routeDirectionService.BuildCandidates(start_C, axisBound, distBound, lengthFt);
                        if (candidates.Count == 0)
                        {
                            // Joiner rollback, list trim and guide cleanup are committed first,
                            // and the dialog is shown only after the transaction closes.
                            subT.RollBack();
                            RevertToSnapshot(snap);
                            SafeClearGuides(doc);
                            t.Commit();
                            TaskDialog.Show("注意", "入力長さにより作成方向が反転するため中断しました。戻り方向にならないよう長さを調整してください。");
                            return true;
                        }

                        // The same shorter-first selection as in CreateFirstRoute; see the worked
                        // example there.
                        int idxDefault = (candidates.Count == 1 || candidates[0].distEpsSigned <= candidates[1].distEpsSigned) ? 0 : 1;
                        int idxAlt     = (candidates.Count == 1 || idxDefault == 1) ? 0 : 1;

                        var primaryPoint   = candidates[idxDefault].pt;
                        var secondaryPoint = (candidates.Count >= 2) ? candidates[idxAlt].pt : null;

                        // This nested subtransaction holds only the previews, while subT still
                        // holds the joiner.
                        using (var tx = new SubTransaction(doc))
                        {
                            tx.Start();

                            // 第1候補でプレビュー＆グループ
                            var (idsMain, gidMain) = routePreviewService.CreatePreviewAndGroup(routePreviewService.ClonePreviewFactory(busDuctFactory, connectorFactory, busDuctConnectorFactory.HdLengthRule), start_C, primaryPoint, getIsRouteAllocationEnabled());

                            // 第2候補があれば別途プレビュー＆グループ
                            HashSet<ElementId>? idsAlt = null;
                            ElementId? gidAlt = null;
                            if (secondaryPoint is not null)
                            {
                                var (idsA, gidA) = routePreviewService.CreatePreviewAndGroup(routePreviewService.ClonePreviewFactory(busDuctFactory, connectorFactory, busDuctConnectorFactory.HdLengthRule), start_C, secondaryPoint, getIsRouteAllocationEnabled());
                                idsAlt = idsA;
                                gidAlt = gidA;
                            }

                            // クリック送り対象を取得（＋必要なら部材まで）
                            var uidoc = Uiapp.ActiveUIDocument;
                            // The picker is given both group ids and both member sets, so a click
                            // on a group or on any of its members identifies the side.
                            if (!selectionService.TryPickGroupOrMemberWithPoint(
                                    uidoc,
                                    gidMain, gidAlt,
                                    idsMain, idsAlt,
                                    "確定したい側（短/長）のグループまたはその部材をクリックしてください。（ESCで中止）",
                                    out var picked))
                            {
                                // Inner first, then outer: previews and the joiner are both
                                // discarded before the lists are trimmed.
                                tx.RollBack();
                                subT.RollBack();
                                RevertToSnapshot(snap);
                                SafeClearGuides(doc);
                                t.Commit();
                                return false; // ESC
                            }

                            // Previews are discarded but the joiner is kept by committing subT.
                            tx.RollBack(); // プレビュー消し
                            subT.Commit();
                            doc.Regenerate();

                            // 採用側の長さを選択
                            bool usePrimary = !(gidAlt is not null && picked.picked == gidAlt && secondaryPoint is not null);
                            // Same choice rule as in CreateFirstRoute: the alternate is used only
                            // when its group was clicked.
                            var finalPoint = usePrimary ? primaryPoint : secondaryPoint!;

                            // 直前のユニットコネクタを起点にしてバスダクト生成
                            var cnSt = connectorFactory.Connectors[^1].SecondaryConnector.Origin;
                            // Starts at the newest connector's origin re-read after regeneration,
                            // which is the joiner's exit.
                            busDuctConnectorFactory.CreateBusDuctAndPJ(
                                cnSt,
                                finalPoint,
                                connectionPoints,
                                null,
                                getIsRouteAllocationEnabled()
                            );

                            doc.Regenerate();
                            // Regenerate precedes this call so the joiner direction vectors it
                            // compares are current.
                            ConvertUnitAfterCommit(endPointXt);
                            // The transaction is still open here, so SafeClearGuides takes its
                            // IsModifiable branch and clears without opening another transaction.
                            SafeClearGuides(doc);
                            t.Commit();
                            return true;
                        }
                    }
                } // using (var subT = new SubTransaction(doc))
            } // using (var t = new Transaction(doc, "LoopCreateRoute"))
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            RevertToSnapshot(snap);
            SafeClearGuides(doc);
            return false;
        }
        catch (Exception ex)
        {
            RevertToSnapshot(snap);
            SafeClearGuides(doc);
            TaskDialog.Show("Error", ex.ToString());
            return false;
        }
    }

    /// <summary>
    /// A busduct connector found in the current selection takes priority. Otherwise the route
    /// continues from the secondary connector of the newest factory entry.
    /// </summary>
    public bool CreateNextRoute(
        Func<bool> getIsClickMode,
        Func<double> getRouteLengthMm,
        Func<bool> getIsRouteAllocationEnabled)
    {

        // 選択要素からバスダクトを特定（コマンド起動前に1つ選択しておく）
        if (selectionService.TryGetSelectedBusductConnector(out var busductConnector))
        {
            // The selected connector's result is returned as is; the fallback below is not tried.
            return CreateNextBusductRoute(
                getIsClickMode,
                getRouteLengthMm,
                getIsRouteAllocationEnabled,
                busductConnector);
        }

        try
        {
            var connectors = connectorFactory.Connectors;
            // Throws when Connectors is empty. The bare catch turns that into an error dialog and
            // a false return.
            var busductConnectorNext = connectors[^1].SecondaryConnector;
            return CreateNextBusductRoute(
                getIsClickMode,
                getRouteLengthMm,
                getIsRouteAllocationEnabled,
                busductConnectorNext);
        }
        catch
        {
            // The catch also wraps the call above, but CreateNextBusductRoute handles exceptions
            // inside its own try, so this mostly reports a missing start connector.
            TaskDialog.Show("エラー", "起点となるバスダクトのコネクタを特定できませんでした。オブジェクトを選択してから実行してください。");
            return false;

        }
    }

    /// <summary>
    /// Follows the same joiner-then-bus-duct sequence as CreateBusductRoute. Differences: a null
    /// connector is rejected, the joiner direction snaps with threshold 0.6 instead of 0.95, and
    /// failure dialogs appear before the rollback.
    /// </summary>
    public bool CreateNextBusductRoute(
        Func<bool> getIsClickMode,
        Func<double> getRouteLengthMm,
        Func<bool> getIsRouteAllocationEnabled,
        Connector busductConnector)
    {

        var doc = Uiapp.ActiveUIDocument.Document;
        var snap = TakeSnapshot();

        try
        {
            // The snapshot is already taken, but nothing has been created, so returning false
            // needs no revert.
            if (busductConnector is null) return false;

            // 起点：バスダクトの出口コネクタ（ジョイナー or Dummy の末尾）
            var origin = busductConnector.Origin;

            // コネクタの軸4方向（ワールド）
            XYZ[] ax = connectorAxisService.GetConnectorAxesXYZ(busductConnector);

            // 直前ベクトル（背面方向）
            XYZ? preferredAxis = routeDirectionService.TryGetBackDirection(connectionPoints);

            // ① 面選択（参照ガイド面 or 平面）
            if (!selectionService.TryPickRefPlanePrecise(doc, out var plane))
            {
                clearGuides();
                return false; // ESC
            }
            // A null plane after a successful pick is handled the same as ESC.
            if (plane is null) { clearGuides(); return false; }

            // ② 計算用に採用軸を決める（★ preferredAxis を渡すのが肝。背面方向の除外に使われます）
            XYZ axisInit = routeDirectionService.ChooseAxisForPlane(ax, plane, origin, true, preferredAxis);

            // Same forward-hit rule as in CreateBusductRoute: only the parallel case explains
            // itself with a dialog.
            if (!intersectionService.IntersectLinePlaneForward(origin, axisInit, plane, out var hitPoint, out var signedWasParallel))
            {
                if (signedWasParallel)
                {
                    TaskDialog.Show("交点なし", "ガイド方向と面が平行のため、前方交点が求められません。");
                }
                return true;
            }

            using (var t = new Transaction(doc, "LoopCreateRoute"))
            {
                t.Start();

                // 現在バスダクトの向き以外は受け付けないように吸着（バスダクトの向き取得）
                var lastPointXt = connectionPoints[^1];
                var vXt = hitPoint - lastPointXt;
                double lenXt = vXt.GetLength();

                var bt_xform = busductConnector.CoordinateSystem;
                // Threshold 0.6 is lower than the 0.95 used for the bus duct axis, so the joiner
                // direction is compared to the connector axes with a looser value.
                XYZ? snappedXt = connectorAxisService.SnapDirectionToPrincipalAxes(lenXt > 1e-9 ? vXt / lenXt : vXt, bt_xform.BasisX, bt_xform.BasisY, bt_xform.BasisZ, 0.6);
                XYZ endPointXt = snappedXt is null ? hitPoint : lastPointXt + snappedXt * lenXt;

                using (var sTrans = new SubTransaction(doc))
                {
                    sTrans.Start();

                    connectorFactory.CreateJoiner(lastPointXt, endPointXt, busductConnector);
                    // Applies the unit conversion at the joiner end before the bus duct direction
                    // is chosen.
                    busDuctConnectorFactory.ConvertUnit(endPointXt); // ジョイナー作成後の最後のコネクタ

                    // 次ターゲットコネクタ直前の方向を求める
                    var currJoiner = connectorFactory.Connectors[^1];
                    var origin_C = currJoiner.SecondaryConnector.Origin; // 次ターゲットコネクタのOriginポイント
                    XYZ[] axisXd_C = connectorAxisService.GetConnectorAxesXYZFromLatest(connectorFactory); // 4方向取得
                    // preferredAxis is passed again so the back direction is handled the same way
                    // at the joiner's exit.
                    XYZ axisBT = routeDirectionService.ChooseAxisForPlane(axisXd_C, plane, origin_C, true, preferredAxis); // transformと距離関数に使うのでフィルター済
                    // ③´ 吸着：現在ジョイナーの座標系で最も近い主軸に
                    XYZ axisBound = connectorAxisService.SnapDirToAxes(axisBT, currJoiner.SecondaryConnector.CoordinateSystem, 0.95);

                    // ④ 平面との交点（距離）
                    if (!intersectionService.TryDistanceToPlaneAlong(origin_C, axisBound, plane, out var distBound))
                    {
                        // The dialog comes first here. The joiner is then rolled back, the lists
                        // trimmed, and t commits only the guide cleanup.
                        TaskDialog.Show("交点なし", "ガイド方向と面が平行/背面のため、前方交点が求められません。");
                        guidelineFactory.ClearGuideLines();
                        sTrans.RollBack();
                        RevertToSnapshot(snap);
                        t.Commit();
                        return true;
                    }

                    // ⑤ バスダクト作成
                    if (getIsClickMode())
                    {
                        // クリックモード（従来通り最短交点まで：入力長さは無視）
                        var endPoint = origin_C + axisBound * distBound;
                        // The joiner is committed into t and regenerated so the next read of the
                        // newest connector sees its final origin.
                        sTrans.Commit();
                        doc.Regenerate();

                        // 直近コネクタを取得
                        origin_C = connectorFactory.Connectors[^1].SecondaryConnector.Origin;

                        // endPoint was computed from the pre-regeneration origin_C, while the
                        // start uses the re-read origin.
                        busDuctConnectorFactory.CreateBusDuctAndPJ(
                            origin_C,
                            endPoint,
                            connectionPoints,
                            null,
                            getIsRouteAllocationEnabled()
                        );
                        // Regeneration must come before ConvertUnitAfterCommit, which compares
                        // connector origins of the two newest joiners.
                        doc.Regenerate();
                        ConvertUnitAfterCommit(endPointXt);

                        guidelineFactory.ClearGuideLines();
                        t.Commit();
                        return true;
                    }
                    else
                    {
                        // 入力長さモード：ユーザー入力を優先して候補点を生成
                        double lengthFt = getRouteLengthMm() / RevitUnitConstants.FeetToMillimeter;

                        // An empty candidate list stops the run and leaves the document as before
                        // the joiner, apart from cleared guides.
                        var candidates = routeDirectionService.BuildCandidates(origin_C, axisBound, distBound, lengthFt);

                        if (candidates.Count == 0)
                        {
                            TaskDialog.Show("注意", "入力長さにより作成方向が反転するため中断しました。戻り方向にならないよう長さを調整してください。");
                            guidelineFactory.ClearGuideLines();
                            sTrans.RollBack();
                            RevertToSnapshot(snap);
                            t.Commit();
                            return true;
                        }

                        // Shorter signed distance wins, and ties pick index 0, as in the other
                        // methods.
                        int idxDefault = (candidates.Count == 1 || candidates[0].distEpsSigned <= candidates[1].distEpsSigned) ? 0 : 1;
                        int idxAlt     = (candidates.Count == 1 || idxDefault == 1) ? 0 : 1;

                        var primaryPoint   = candidates[idxDefault].pt;
                        var secondaryPoint = (candidates.Count >= 2) ? candidates[idxAlt].pt : null;

                        // Previews are isolated here, nested inside sTrans, which still holds the
                        // uncommitted joiner.
                        using (var tx = new SubTransaction(doc))
                        {
                            tx.Start();

                            // 第1候補で一時プレビュー＋グループ生成
                            var (idsPrev, gidPrev) = routePreviewService.CreatePreviewAndGroup(routePreviewService.ClonePreviewFactory(busDuctFactory, connectorFactory, busDuctConnectorFactory.HdLengthRule), origin_C, primaryPoint, getIsRouteAllocationEnabled());

                            // 第2候補があれば別途プレビュー＋グループ
                            HashSet<ElementId>? idsAlt = null;
                            ElementId? gidAlt = null;
                            if (secondaryPoint is not null)
                            {
                                var (idsA, gidA) = routePreviewService.CreatePreviewAndGroup(routePreviewService.ClonePreviewFactory(busDuctFactory, connectorFactory, busDuctConnectorFactory.HdLengthRule), origin_C, secondaryPoint, getIsRouteAllocationEnabled());
                                idsAlt = idsA;
                                gidAlt = gidA;
                            }
                            // クリック送りでユーザー選択（必要ならメンバーまで絞る）
                            var uidoc = Uiapp.ActiveUIDocument;
                            // On false, both nested levels are rolled back in order before the
                            // outer commit, which then holds only guide cleanup.
                            if (!selectionService.TryPickGroupOrMemberWithPoint(
                                    uidoc,
                                    gidPrev, gidAlt,
                                    idsPrev, idsAlt,
                                    "確定したい側（短/長）のグループまたはその部材をクリックしてください。（ESCで中止）",
                                    out var picked))
                            {
                                tx.RollBack();     // プレビュー取り消し
                                sTrans.RollBack(); // ジョイナー作成も取り消し
                                RevertToSnapshot(snap);
                                SafeClearGuides(doc);
                                t.Commit();
                                return false; // ESC→中止
                            }

                            // Discarding the previews first and then committing sTrans keeps the
                            // joiner while removing every preview element.
                            tx.RollBack();     // プレビュー削除
                            sTrans.Commit();   // ジョイナー作成は確定
                            doc.Regenerate();

                            // 採用側の長さを選択
                            bool usePrimary = !(gidAlt is not null && picked.picked == gidAlt && secondaryPoint is not null);
                            // The alternate point is used only when the click landed on the
                            // alternate group.
                            var finalPoint = usePrimary ? primaryPoint : secondaryPoint!;

                            // 最終：ユーザー選択長さで本生成
                            origin_C = connectorFactory.Connectors[^1].SecondaryConnector.Origin;

                            // origin_C is re-read above so the bus duct starts at the joiner exit
                            // after regeneration.
                            busDuctConnectorFactory.CreateBusDuctAndPJ(
                                origin_C,
                                finalPoint,
                                connectionPoints,
                                null,
                                getIsRouteAllocationEnabled()
                            );

                            doc.Regenerate();
                            // Uses the joiner end point as the anchor, the same as in the
                            // click-mode path.
                            ConvertUnitAfterCommit(endPointXt);
                        }

                        guidelineFactory.ClearGuideLines();
                        // Commits the joiner, the bus duct and the guide cleanup together.
                        t.Commit();
                    }
                } // using (var sTrans = new SubTransaction(doc))
            } // using (var t = new Transaction(doc, "LoopCreateRoute"))
            // Reached only by the length-input path; every other path returns earlier.
            return true;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // ESC で中止：作成した要素をスナップショット復元
            RevertToSnapshot(snap);
            // Guides are cleared after the lists are trimmed, whether or not a transaction is
            // still open.
            SafeClearGuides(doc);
            return false;
        }
        catch (Exception ex)
        {
            RevertToSnapshot(snap);
            SafeClearGuides(doc);
            TaskDialog.Show("Error", ex.ToString());
            return false;
        }
    }

    // ★ 直近2本のジョイナーの向きの差分で判定 → ユニット変換を適用
        private void ConvertUnitAfterCommit(XYZ unitAnchor)
        {
            // Direction of a joiner from its primary to its secondary connector. A missing
            // connector counts as the origin, so a vector can be zero.
            static XYZ RunVec(Joiner j)
                => (j.SecondaryConnector?.Origin ?? XYZ.Zero) - (j.PrimaryConnector?.Origin ?? XYZ.Zero);

            // 優先パス：直近2本のジョイナーの差分を見る
            if (connectorFactory.Connectors.Count >= 2
                && connectorFactory.Connectors[^1] is Joiner lastJ
                && connectorFactory.Connectors[^2] is Joiner prevJ)
            {
                var prevVec = RunVec(prevJ);
                var nowVec  = RunVec(lastJ);

                // Lengths below 1e-9 make the check below treat the pair as aligned.
                var a = prevVec.GetLength();
                var b = nowVec.GetLength();
                // The absolute value makes parallel and opposite runs both count as aligned.
                // Example: (10,0,0) and (0,5,0) give 0, which means a turn. (10,0,0) and (-3,0,0)
                // give 1, which means straight.
                double cos = (a < 1e-9 || b < 1e-9) ? 1.0 : Math.Abs(prevVec.Normalize().DotProduct(nowVec.Normalize()));

                // 0.995 is about cos 5.7°, so only turns larger than about 5.7 degrees take this
                // path. Straight or zero-length cases fall through to the fallback.
                if (cos < 0.995)
                {
                    // The anchor is shifted slightly along the normal of the turn plane before
                    // conversion.
                    var anchorUnit = CreateNormalAnchor(unitAnchor, prevVec, nowVec); // 法線アンカー作成
                    busDuctConnectorFactory.ConvertUnit(anchorUnit);
                    return;
                }
            }

            // フォールバック：幾何差分が取れないときは直前バスダクトの始点から判定する
            Joiner? lastJoiner = null;
            // Keeps the newest joiner only when its primary connector's owner is a FamilyInstance,
            // which is the lookup key needed below.
            if (connectorFactory.Connectors.Count > 0 && connectorFactory.Connectors[^1] is Joiner lastJoiner2)
            {
                var prevFi = lastJoiner2.PrimaryConnector?.Owner as FamilyInstance;
                if (prevFi is not null)
                    lastJoiner = lastJoiner2;
            }

            if (lastJoiner is not null)
            {
                // The pattern match also covers a null result from GetBusductByElement, so no bus
                // duct means no conversion.
                if (busDuctFactory.GetBusductByElement(lastJoiner.PrimaryConnector!.Owner as FamilyInstance) is BusDuct bd)
                {
                    // Failures here are swallowed, so conversion problems never abort a route that
                    // has already been created.
                    try { busDuctConnectorFactory.ConvertUnitFromBusductStart(bd, unitAnchor); } catch { }
                }
            }
        }

    // ========== ここからはヘルパー ==========

    // スナップショット（作成開始時点の件数）
    private (int BusDuctCount, int ConnectorCount) TakeSnapshot()
        => (busDuctFactory.BusDucts.Count, connectorFactory.Connectors.Count);

    /// <summary>
    /// TakeSnapshot records the two list counts. This method removes entries from the end until
    /// those counts are reached again. Example: snapshot (3,5) with lists of 4 and 7 removes one
    /// bus duct and two connectors. Lists already at or below the counts are left alone. Only these
    /// in-memory lists change; document elements are undone by the transaction rollbacks.
    /// </summary>
    private void RevertToSnapshot((int BusDuctCount, int ConnectorCount) snap)
    {
        while (busDuctFactory.BusDucts.Count > snap.BusDuctCount)
            busDuctFactory.BusDucts.RemoveAt(busDuctFactory.BusDucts.Count - 1);

        while (connectorFactory.Connectors.Count > snap.ConnectorCount)
            connectorFactory.Connectors.RemoveAt(connectorFactory.Connectors.Count - 1);
    }

    // キャンセル時のガイド掃除（IsModifiable 判定でトランザクション有無に対応）
    private void SafeClearGuides(Document doc)
    {
        // All exceptions are ignored so that cleanup on a cancel or error path never replaces the
        // original outcome.
        try
        {
            // Inside an open transaction the document is modifiable, so the guides are cleared
            // directly. Otherwise a short transaction of its own is opened.
            if (doc.IsModifiable)
            {
                guidelineFactory.ClearGuideLines();
            }
            else
            {
                using var tx = new Transaction(doc, "Clear guides (cancel)");
                tx.Start();
                guidelineFactory.ClearGuideLines();
                tx.Commit();
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Offsets anchorPoint by epsFt along the normalized cross product of the two vectors. Example:
    /// (1,0,0) and (0,1,0) give cross (0,0,1), so the anchor moves +0.0001 in Z. Swapping the
    /// arguments moves it by -0.0001 instead. Parallel or zero vectors give a near-zero cross
    /// product and return the anchor unchanged.
    /// </summary>
    internal static XYZ CreateNormalAnchor(
        XYZ anchorPoint,
        XYZ previousVector,
        XYZ newVector,
        double epsFt = 0.0001)
    {
        var cross = previousVector.CrossProduct(newVector);
        return cross.GetLength() < 1e-9 ? anchorPoint
            : anchorPoint + cross.Normalize() * epsFt;
    }
    
} // class
