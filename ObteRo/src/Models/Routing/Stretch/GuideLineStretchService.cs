/*
 * Runs the interactive busduct stretch that starts from temporary guidelines. The shared
 * BusductStretchService draws the guidelines and the user clicks one. The click becomes a stretch
 * vector: its direction always comes from the click, and its length comes either from the click or
 * from an entered millimetre value. A new route is built through connection points computed with
 * that vector, and the old parts are replaced inside one Revit transaction. Every exit after the
 * pick clears the guidelines through TryClearGuideLines. The connector factory's first and final
 * selected connectors are set before the route is generated.
 */
#nullable disable
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Models.Geometry;
using ObteRo.Models.StructuralComponent;
using ObteRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Models.Routing.Stretch
{
    /// <summary>
    /// ガイドライン経由のストレッチ実行サービスです。ユーザーがガイドラインを
    /// クリック選択し、クリック点の方向へバスダクトを延伸・短縮します。
    ///
    /// - 単一選択 (ExecuteSingle) と 複数選択 (ExecuteMultiple) の 2 種類の
    ///   エントリポイントを持ち、それぞれガイドライン生成 → 選択 → 経路生成
    ///   → 旧バスダクト/コネクタ削除までを実行します。
    /// </summary>
    internal class GuideLineStretchService
    {
        /// <summary>
        /// Used for drawing and clearing guidelines, computing connection points, generating the
        /// route from points and deleting the replaced upstream and downstream parts.
        /// </summary>
        private readonly BusductStretchService _core;
        /// <summary>
        /// Used only to delete the busduct or busducts being replaced.
        /// </summary>
        private readonly BusDuctFactory _busDuctFactory;
        /// <summary>
        /// Receives the route's first and final connectors before generation, and in multiple mode
        /// deletes the joints lying between the selected busducts.
        /// </summary>
        private readonly ConnectorFactory _connectorFactory;

        public GuideLineStretchService(
            BusductStretchService core,
            BusDuctFactory busDuctFactory,
            ConnectorFactory connectorFactory)
        {
            _core = core;
            _busDuctFactory = busDuctFactory;
            _connectorFactory = connectorFactory;
        }

        /// <summary>
        /// 単一選択モードでガイドライン経由のストレッチを実行します。
        /// / Executes stretch via guideline in single selection mode.
        /// </summary>
        /// <param name="stretchElement">ストレッチ対象の Element / Target element to stretch</param>
        /// <param name="selectedBusduct">選択されたバスダクト / Selected busduct</param>
        /// <param name="upstreamConnectorBase">上流コネクタベース / Upstream connector base</param>
        /// <param name="downstreamConnectorBase">下流コネクタベース / Downstream connector base</param>
        /// <param name="upstreamAllConnectorBases">上流の全コネクタベースリスト / All upstream connector bases</param>
        /// <param name="downstreamAllConnectorBases">下流の全コネクタベースリスト / All downstream connector bases</param>
        /// <returns>実行成功時 true / true if execution succeeded</returns>
        public bool ExecuteSingle(
            Element stretchElement,
            BusDuct selectedBusduct,
            ConnectorBase upstreamConnectorBase,
            ConnectorBase downstreamConnectorBase,
            List<ConnectorBase> upstreamAllConnectorBases,
            List<ConnectorBase> downstreamAllConnectorBases,
            Func<bool> getIsClickMode,
            Func<double> getRouteLengthMm)
        {

            // ガイドライン軌道の生成
            // / Generate guideline trajectory
            if (!_core.CreateGuideLineSingleBusduct(selectedBusduct, upstreamConnectorBase, downstreamConnectorBase))
            {
                // A failed guideline build ends the command before any pick is requested.
                TaskDialog.Show("注意", "ストレッチが出来ないルートが選択されました。");
                return false;
            }

            // ガイドラインの選択
            // / Select guideline
            Reference selectedRef;
            try
            {
                // Any element can be picked; only its GlobalPoint is used here, so the direction
                // depends on where the click landed, not on which element was hit.
                selectedRef = RevitApi.Uidoc.Selection.PickObject(ObjectType.Element);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                _core.TryClearGuideLines();
                return false;
            }

            // 方向ベクトルの計算
            // / Calculate direction vector
            var basePoint = (stretchElement.Location as LocationPoint)?.Point ?? XYZ.Zero;
            // The base point is the stretch element's LocationPoint, or the model origin when it
            // has none; the vector from it to the click gives the direction and, in click mode,
            // the distance.
            var clickPoint = new XYZ(
                selectedRef.GlobalPoint.X,
                selectedRef.GlobalPoint.Y,
                selectedRef.GlobalPoint.Z
            );
            var clickVector = clickPoint - basePoint;

            var direction = clickVector;
            // A click exactly on the base point gives no direction to normalize, so the command
            // stops and asks for another click.
            if (direction.IsZeroLength())
            {
                TaskDialog.Show("注意", "ストレッチ方向が取得できませんでした。別の位置をクリックしてください。");
                _core.TryClearGuideLines();
                return false;
            }

            direction = direction.Normalize();
            double distance;
            // In click mode the distance is the full base-to-click length, so the stretch reaches
            // the clicked point; otherwise the entered value is converted from millimetres to feet
            // and must be positive.
            if (getIsClickMode.Invoke())
            {
                distance = clickVector.GetLength();
            }
            else
            {
                double? lengthMm = getRouteLengthMm.Invoke();
                if (lengthMm == null)
                {
                    TaskDialog.Show("注意", "長さが未入力です。");
                    _core.TryClearGuideLines();
                    return false;
                }

                // Example: an entered 609.6 mm becomes 2 ft, so the stretch vector is the unit
                // direction scaled by 2.
                distance = lengthMm.Value / RevitUnitConstants.FeetToMillimeter;
                if (distance <= 0)
                {
                    TaskDialog.Show("注意", "長さは正の値を指定してください。");
                    _core.TryClearGuideLines();
                    return false;
                }
            }

            var stretchVector = direction * distance;

            // 生成されたガイドラインの削除
            // / Delete created guidelines
            _core.TryClearGuideLines();

            // 接点の計算
            // / Calculate connection points
            var upstreamConnectorBases =
            _core.GetPickConnectorBases(upstreamAllConnectorBases);

            var downstreamConnectorBases =
            _core.GetPickConnectorBases(downstreamAllConnectorBases);

            // Each side needs at least two picked connector bases; the [^1] lookups below read the
            // last of them.
            if (upstreamConnectorBases.Count < 2 || downstreamConnectorBases.Count < 2)
            {
                TaskDialog.Show("注意", "ストレッチに必要な接続部材が不足しています。");
                _core.TryClearGuideLines();
                return false;
            }

            // Each returned entry pairs a connector type with a point; only the points go into the
            // route.
            var (upstreamAllConnectionPoints, downstreamAllConnectionPoints)
            = _core.GetConnectionPoints(upstreamConnectorBases, downstreamConnectorBases, stretchVector);

            // The upstream list is reversed in place before the downstream points are appended
            // after it, producing the single point sequence that route generation consumes.
            upstreamAllConnectionPoints.Reverse();

            var allConnectionPointsList = new List<XYZ>();
            foreach (var (_, point) in upstreamAllConnectionPoints)
            {
                allConnectionPointsList.Add(point);
            }
            foreach (var (_, point) in downstreamAllConnectionPoints)
            {
                allConnectionPointsList.Add(point);
            }

            // The new route is tied to the secondary connector of the last upstream base and the
            // primary connector of the last downstream base; both are set before
            // CreateComponentFromStretchPath runs.
            _connectorFactory.SetFirstSelectedConnector(upstreamConnectorBases[^1].SecondaryConnector);
            _connectorFactory.SetFinalSelectedConnector(downstreamConnectorBases[^1].PrimaryConnector);

            // バスダクトの生成・部品の削除
            // / Create busduct and delete parts
            using (var tran = new Transaction(RevitApi.Doc, "StretchHD"))
            {
                // Route creation and both deletions share one transaction, so they commit
                // together; if a step throws, the transaction is disposed uncommitted and Revit
                // rolls all of them back.
                tran.Start();
                _core.CreateComponentFromStretchPath(allConnectionPointsList);
                _core.DeleteComponents(upstreamConnectorBases, downstreamConnectorBases);
                _busDuctFactory.Delete(selectedBusduct);
                tran.Commit();
            }

            return true;
        }

        /// <summary>
        /// 複数選択モードでガイドライン経由のストレッチを実行します。
        /// ガイドラインをクリックすると、そのガイドラインが属するバスダクト群の
        /// 中点からクリック点への方向へまとめて延伸・短縮します。移動距離は
        /// クリックモードではクリック距離、それ以外では入力された長さから決まります。
        /// 直線部スキップの判定には、グループ全体の両端バスダクトの向きを使います。
        /// </summary>
        /// <param name="selectedBusducts">選択されたバスダクト群 / Selected busducts</param>
        /// <param name="groupedBusducts">方向別にグループ化されたバスダクトリスト / Grouped busducts by direction</param>
        /// <param name="upstreamConnectorBase">上流コネクタベース / Upstream connector base</param>
        /// <param name="downstreamConnectorBase">下流コネクタベース / Downstream connector base</param>
        /// <param name="upstreamAllConnectorBases">上流の全コネクタベースリスト / All upstream connector bases</param>
        /// <param name="downstreamAllConnectorBases">下流の全コネクタベースリスト / All downstream connector bases</param>
        /// <returns>実行成功時 true / true if execution succeeded</returns>
        public bool ExecuteMultiple(
            List<BusDuct> selectedBusducts,
            List<List<BusDuct>> groupedBusducts,
            ConnectorBase upstreamConnectorBase,
            ConnectorBase downstreamConnectorBase,
            List<ConnectorBase> upstreamAllConnectorBases,
            List<ConnectorBase> downstreamAllConnectorBases,
            Func<bool> getIsClickMode,
            Func<double> getRouteLengthMm)
        {
            
            // ガイドライン軌道の生成
            // / Generate guideline trajectory
            var groupGuideLines = new Dictionary<List<BusDuct>, List<ModelCurve>>();

            // Guidelines are drawn per group and stored by group so a picked guideline can be
            // traced back; the dictionary keys are the group lists themselves, compared by
            // reference.
            foreach (var group in groupedBusducts)
            {
                var (isCreateGuideLineSuccess, guideLines)
                   = _core.CreateGuideLineMultipleBusducts(group, upstreamConnectorBase, downstreamConnectorBase);

                if (!isCreateGuideLineSuccess)
                {
                    TaskDialog.Show("注意", "ストレッチが出来ないルートが選択されました。");
                    return false; // 1 本でも生成失敗したら全体を中止
                }

                groupGuideLines[group] = guideLines;
            }

            // ガイドラインの選択
            // / Select guideline
            Reference selectedRef;
            try
            {
                selectedRef = RevitApi.Uidoc.Selection.PickObject(ObjectType.Element);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                _core.TryClearGuideLines();
                return false;
            }

            // Unlike single mode, the picked element matters here: its id decides which group's
            // midpoint becomes the stretch origin.
            var selectedCurveId = RevitApi.Doc.GetElement(selectedRef).Id;

            // どのグループのガイドラインかを特定する
            // / Identify which group the guideline belongs to
            List<BusDuct> targetBusductGroup = null;

            // The first group owning a guideline with that id wins; picking anything other than a
            // generated guideline leaves targetBusductGroup null.
            foreach (var kvp in groupGuideLines)
            {
                if (kvp.Value.Any(guideLine => guideLine.Id == selectedCurveId))
                {
                    targetBusductGroup = kvp.Key;
                    break;
                }
            }

            // This also catches an empty groupedBusducts: no guideline can match, so the [0][0]
            // lookup below is never reached.
            if (targetBusductGroup == null)
            {
                TaskDialog.Show("エラー", "選択したガイドラインに対応するバスダクトが見つかりません。");
                _core.TryClearGuideLines();
                return false;
            }

            // 複数選択の場合、全グループの先頭バスダクトと末尾バスダクト
            // / For multiple selection, the first and last busduct over all groups
            var upstreamFirstBusduct = groupedBusducts[0][0];
            // These lookups need the first and last groups to be non-empty; the two busducts drive
            // the parallel checks and bound the search for in-between joints.
            var downstreamLastBusduct = groupedBusducts[^1][^1];

            // 方向ベクトルの計算
            // / Calculate direction vector
            var midPoint = _core.CaluculateBusductsMidPoint(targetBusductGroup);
            var clickPoint = new XYZ(
                selectedRef.GlobalPoint.X,
                selectedRef.GlobalPoint.Y,
                selectedRef.GlobalPoint.Z
            );
            // The group midpoint replaces the element location used in single mode; a click within
            // 1e-9 ft of it gives no usable direction.
            var clickVector = clickPoint - midPoint;

            var clickLength = clickVector.GetLength();
            if (clickLength <= 1e-9)
            {
                TaskDialog.Show("注意", "ストレッチ方向が取得できませんでした。別の位置をクリックしてください。");
                _core.TryClearGuideLines();
                return false;
            }

            var direction = clickVector.Normalize();
            double distance;
            if (getIsClickMode.Invoke())
            {
                distance = clickLength;
            }
            else
            {
                double? lengthMm = getRouteLengthMm.Invoke();
                if (lengthMm == null)
                {
                    TaskDialog.Show("注意", "長さが未入力です。");
                    _core.TryClearGuideLines();
                    return false;
                }

                // Same conversion as in single mode: millimetres to feet, rejected unless
                // positive.
                double ft = lengthMm.Value / RevitUnitConstants.FeetToMillimeter;
                if (ft <= 0)
                {
                    TaskDialog.Show("注意", "長さは正の値を指定してください。");
                    _core.TryClearGuideLines();
                    return false;
                }

                distance = ft;
            }

            var stretchVector = direction * distance;

            // 生成されたガイドラインの削除
            // / Delete created guidelines
            _core.TryClearGuideLines();

            // 直線部スキップ判定は、グループの両端バスダクトの向きで行う
            // / Linear segment skip judgment is made based on group's end busduct directions
            bool isUpstreamLinearSkip = upstreamFirstBusduct.GetDirection().IsParallelTo(stretchVector);
            // A side is flagged for skipping when its end busduct of the whole selection is
            // parallel to the stretch vector; both flags are passed to GetConnectionPoints.
            bool isDownstreamLinearSkip = downstreamLastBusduct.GetDirection().IsParallelTo(stretchVector);

            // 接点の計算
            // / Calculate connection points
            var upstreamConnectorBases =
            _core.GetPickConnectorBases(upstreamAllConnectorBases);

            var downstreamConnectorBases =
            _core.GetPickConnectorBases(downstreamAllConnectorBases);

            // Both sides still need two picked connector bases for the [^1] lookups that set the
            // route's end connectors.
            if (upstreamConnectorBases.Count < 2 || downstreamConnectorBases.Count < 2)
            {
                TaskDialog.Show("注意", "ストレッチに必要な接続部材が不足しています。");
                _core.TryClearGuideLines();
                return false;
            }

            // Connector bases between the first and last busduct are the joints inside the
            // selection; their points are rebuilt below, and the parts are deleted at the end.
            var targetConnectorBases
            = _core.GetConnectorBasesBetween(upstreamFirstBusduct, downstreamLastBusduct);

            var (upstreamAllConnectionPoints, downstreamAllConnectionPoints)
            = _core.GetConnectionPoints(upstreamConnectorBases, downstreamConnectorBases, stretchVector,
                targetConnectorBases, isUpstreamLinearSkip, isDownstreamLinearSkip);

            // ターゲットコネクタから上流側接続点までの線分を計算(直進できない可能性があるため)
            // / Calculate line segment from target connector to upstream connection point (may not be straight)
            var upstreamOrginalLine = new List<(ConnectorBase.ConnectorBaseType, XYZ)>();

            foreach (var connectorBase in targetConnectorBases)
            {
                // Each joint's upstream strategy, chosen by connector type, turns the joint and
                // the stretch vector into typed points; these are appended in the order the joints
                // were returned.
                var strategy = StretchStrategyFactory.GetUpstreamStrategy(connectorBase.GetConnectorType());
                var connectionOriginalLinePoints = strategy.BuildBetweenPoints(connectorBase, stretchVector);
                upstreamOrginalLine.AddRange(connectionOriginalLinePoints);
            }

            var allConnectionPointsList = new List<XYZ>();

            // Route order: reversed upstream points, then the in-between joint points, then the
            // downstream points.
            upstreamAllConnectionPoints.Reverse();
            foreach (var (_, point) in upstreamAllConnectionPoints)
            {
                allConnectionPointsList.Add(point);
            }
            foreach (var (_, point) in upstreamOrginalLine)
            {
                allConnectionPointsList.Add(point);
            }
            foreach (var (_, point) in downstreamAllConnectionPoints)
            {
                allConnectionPointsList.Add(point);
            }

            // バスダクトの生成・部品の削除
            // / Create busduct and delete parts
            _connectorFactory.SetFirstSelectedConnector(upstreamConnectorBases[^1].SecondaryConnector);
            _connectorFactory.SetFinalSelectedConnector(downstreamConnectorBases[^1].PrimaryConnector);

            using (var tran = new Transaction(RevitApi.Doc, "StretchHD"))
            {
                tran.Start();

                // 数値入力モードのとき、最終区間を入力値の長さに合わせる
                // / In numeric input mode, fit the last segment to the entered length
                if (allConnectionPointsList != null
                    && allConnectionPointsList.Count >= 2
                    && !getIsClickMode.Invoke())
                {
                    // In numeric mode the final segment keeps its direction but is resized to the
                    // entered length, read again from the callback. Example: last points (0,0,0)
                    // and (10,0,0) ft with 1524 mm entered give 5 ft, so the last point moves to
                    // (5,0,0).
                    double lastTrim = getRouteLengthMm.Invoke() / RevitUnitConstants.FeetToMillimeter;   // ft
                    if (lastTrim > 1e-9)
                    {
                        var lastPt = allConnectionPointsList[allConnectionPointsList.Count - 2];
                        var lastDelta = allConnectionPointsList[allConnectionPointsList.Count - 1] - lastPt;
                        // A zero-length last segment has no direction, so its end point is left
                        // unchanged.
                        if (lastDelta.GetLength() > 1e-9)
                        {
                            allConnectionPointsList[allConnectionPointsList.Count - 1] = lastPt + lastDelta.Normalize() * lastTrim;
                        }
                    }
                }

                if (allConnectionPointsList == null) { return false; }

                _core.CreateComponentFromStretchPath(allConnectionPointsList);

                // 上下流の部品を削除する
                // / Delete upstream and downstream parts
                _core.DeleteComponents(upstreamConnectorBases, downstreamConnectorBases);

                // 引き伸ばしたバスダクトを削除する
                // / Delete stretched busducts
                foreach (var selectedBusduct in selectedBusducts)
                {
                    // Every selected busduct is deleted, not only those in the group whose
                    // guideline was picked.
                    _busDuctFactory.Delete(selectedBusduct);
                }

                // 間のコネクタ部品を削除する
                // / Delete connector parts in between
                foreach (var connector in targetConnectorBases)
                {
                    // The in-between joints are deleted only after the new route has been
                    // generated from their points.
                    _connectorFactory.Delete(connector);
                }

                tran.Commit();
            }

            return true;
        }
    }
}
