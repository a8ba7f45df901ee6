/*
 * Moves an existing PB family instance so its "PB" connector meets a facing "PB" connector on the
 * PJ it is mapped to, or deletes and recreates the PB when no PJ connector faces it.
 * ApplyPbConnection is the entry point: it resolves the PJ through the mapping service and the
 * provider's cached PJ list, then chooses either TryReconnect or the RecreatePb and ConnectPbToPj
 * path from the connector orientations. TryReconnect depends on the _pjConnector field, which
 * MovePbToPj sets just before it is read. It also depends on heights stored earlier through
 * CacheOldHeight, because a PJ with no cached height is treated as having an old height of zero.
 * Recreation rekeys the mapping service and the LoadModel to the new PB id, and most failures are
 * shown in TaskDialog boxes rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;

namespace ObteRo.Services.VoltageDropCalculation
{
    /// <summary>PB と PJ（高さ変更の可能性あり）の再接続/再生成を担当するサービス</summary>
    public class PbReconnectionService : IPbReconnectionService
    {
        private readonly Document _doc;
        private readonly IPluginJoinerProvider _pjProvider;
        private readonly IPbPjMappingService _mappingService;
        private readonly IPbCreationService _pbCreationService;

        // 以前の PJ 高さ（PJ の ElementId をキー）
        private readonly Dictionary<ElementId, double> _oldHeights;

        // 高さ変更時の再接続用（PJ側コネクタを保持）
        private Autodesk.Revit.DB.Connector _pjConnector;
        /// <summary>
        /// Distance below which CanConnect accepts two connector origins, measured in the
        /// document's internal length units (feet in the Revit API).
        /// </summary>
        private const double ConnectorTolerance = 1.0; // 完全接続判定の許容距離
        /// <summary>
        /// Dot products of normalized BasisZ vectors at or below this value count as facing each
        /// other; e.g. exactly opposite axes give -1.0 and pass, while a slight tilt giving -0.98
        /// does not.
        /// </summary>
        private const double OppositeDirectionThreshold = -0.99; // 対向判定（ほぼ -1.0）

        /// <summary>
        /// Dependencies are stored as given and the height cache starts empty, so a PJ's height
        /// must be cached before its first height change can be measured against a real value.
        /// </summary>
        public PbReconnectionService(Document doc, IPluginJoinerProvider pjProvider, IPbPjMappingService mappingService, IPbCreationService pbCreationService)
        {
            _doc = doc;
            _pjProvider = pjProvider;
            _mappingService = mappingService;
            _pbCreationService = pbCreationService;
            _oldHeights = new Dictionary<ElementId, double>();
        }

        /// <summary>PJ の以前の高さキャッシュ（必要があれば呼ぶ）</summary>
        public void CacheOldHeight(FamilyInstance fi)
        {
            // Overwrites any earlier entry, so the stored value is the height at the last call;
            // AdjustPbForHeightChange compares the current height against it.
            _oldHeights[fi.Id] = GetHeight(fi);
        }

        /// <summary>
        /// PB と PJ をマッピング結果を基に再接続または再生成する（外部から呼ぶメイン処理）
        /// </summary>
        public void ApplyPbConnection(LoadModel load)
        {
            var pbInstance = _doc.GetElement(load.ElementId) as FamilyInstance;
            // Exits without any dialog when the element is gone, is not a FamilyInstance, or the
            // load has no terminal part.
            if (pbInstance == null || load.TerminalPart == null)
                return;

            // ValidatePjMapping を使って有効な PJ モデルを取得・検証
            var pjModel = ValidatePjMapping(pbInstance);
            // ValidatePjMapping has already shown its own warning when it returns null.
            if (pjModel == null) return;
            var pjInstance = pjModel.Instance;
            if (pjInstance == null)
            {
                TaskDialog.Show("接続エラー", "PJインスタンスを取得できませんでした。");
                return;
            }

            // 向き判定
            if (!NeedsRecreateByOrientation(pbInstance, pjInstance))
            {
                // At least one PJ "PB" connector faces the PB, so the existing PB is moved and
                // connected in place.
                TryReconnect(pbInstance, pjInstance);
            }
            else
            {
                try
                {
                    // The old id is captured before RecreatePb deletes the element, because the
                    // mapping has to be rekeyed from it to the new PB.
                    var oldPbId = pbInstance.Id;
                    var newPb = RecreatePb(load, pbInstance, pjInstance);
                    _mappingService.UpdatePbId(oldPbId, newPb.Id);
                    ConnectPbToPj(newPb, pjInstance);
                }
                catch (Exception ex)
                {
                    // Any exception from recreation or from the new connection is shown here and
                    // not rethrown, including one from DisconnectAllRefsExcept; if UpdatePbId
                    // already ran, the mapping keeps the new id.
                    TaskDialog.Show("再生成エラー", "PB再生成に失敗しました。\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 向きが対向しているかどうかを判定する。
        /// 一つでも PB と対向する PJ コネクタがあれば再生成不要。
        /// </summary>
        private bool NeedsRecreateByOrientation(FamilyInstance pbInstance, FamilyInstance pjInstance)
        {
            var pbConnector = GetPbConnector(pbInstance);
            // Without a PB connector the answer is false, which sends the caller down the
            // reconnect path instead of recreation.
            if (pbConnector == null) return false;

            var allPjConnectors = pjInstance.MEPModel?.ConnectorManager?.Connectors
                                    .Cast<Autodesk.Revit.DB.Connector>()
                                    .Where(c => c.Description == "PB")
                                    .ToList();
            if (allPjConnectors == null || allPjConnectors.Count == 0) return false;

            var pbDir = pbConnector.CoordinateSystem.BasisZ.Normalize();
            // Recreation is needed only when no PJ "PB" connector points against the PB connector;
            // e.g. a PB axis of (0,0,1) and a PJ axis of (0,0,-1) give -1.0, so no recreation.
            bool noOpposite = !allPjConnectors.Any(connector => connector.CoordinateSystem.BasisZ.Normalize().DotProduct(pbDir) <= OppositeDirectionThreshold);
            return noOpposite;
        }

        /// <summary>
        /// 再生成しない場合の接続試行（移動して ConnectTo）
        /// </summary>
        private void TryReconnect(FamilyInstance pbInstance, FamilyInstance pjInstance)
        {
            // The height adjustment runs first, and Regenerate refreshes connector positions
            // before MovePbToPj reads the PB connector origin.
            AdjustPbForHeightChange(pjInstance, pbInstance);
            _doc.Regenerate();
            // MovePbToPj stores the chosen PJ connector in _pjConnector, and the checks below read
            // that field.
            MovePbToPj(pbInstance, pjInstance);

            _doc.Regenerate(); // モデル更新

            // The PB connector is fetched again after regeneration so its origin reflects the
            // moves.
            var pbConnector = pbInstance.MEPModel?.ConnectorManager?.Connectors
                                .Cast<Autodesk.Revit.DB.Connector>()
                                .FirstOrDefault(c => c.Description == "PB");

            if (_pjConnector == null || pbConnector == null)
            {
                TaskDialog.Show("接続エラー", "コネクタが見つかりませんでした。");
                return;
            }

            // 事前に(安全に)判定だけしてから接続
            if (CanConnect(_pjConnector, pbConnector))
            {
                try
                {
                    // A successful connection returns here; every other path falls through to the
                    // closing dialog, so a failure shows two dialogs.
                    _pjConnector.ConnectTo(pbConnector);
                    return;
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("接続エラー", "ConnectTo に失敗：" + ex.Message);
                }
            }
            else
            {
                TaskDialog.Show("接続エラー", "CanConnect に失敗（距離またはタイプ不一致）");
            }

            TaskDialog.Show("接続エラー", $"PB({pbInstance.Id}) と PJ({pjInstance.Id}) の接続に失敗しました。");
        }

        /// <summary>
        /// 向きが逆なら古い PB を削除して新しい PB を作成して返す
        /// </summary>
        private FamilyInstance RecreatePb(LoadModel load, FamilyInstance oldPb, FamilyInstance pjInstance)
        {
            // Partner connections are released before deletion. A failed delete only shows a
            // dialog, and a new PB is still created.
            DisconnectAllPbConnectors(oldPb);

            // 削除（失敗してもダイアログ表示のみで続行）
            try
            {
                _doc.Delete(oldPb.Id);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("削除エラー", "旧PBの削除に失敗：" + ex.Message);
            }

            // 新規作成
            var newPb = _pbCreationService.CreatePbInstance(_doc, load, pjInstance);
            // The LoadModel now points at the new element, so later lookups by load.ElementId find
            // the recreated PB.
            load.SetElementId(newPb.Id);
            return newPb;
        }

        /// <summary>新しい PB を PJ に合わせて移動し接続する</summary>
        private void ConnectPbToPj(FamilyInstance pb, FamilyInstance pj)
        {
            var pbConnector = GetPbConnector(pb);
            // A newly created PB without a "PB" connector cannot be connected, so only a dialog is
            // shown.
            if (pbConnector == null)
            {
                TaskDialog.Show("接続エラー", "新PBのPBコネクタが見つかりません。");
                return;
            }

            // 親PJの「PB」コネクタの中で pbConnector に最も近いものを選ぶ
            var pjMatchConnector = GetPjConnector(pj, pbConnector.Origin, pbConnector);
            if (pjMatchConnector == null)
            {
                TaskDialog.Show("接続エラー", "PJの「PB」コネクタが見つかりません。");
                return;
            }

            // 位置を合わせてから ConnectTo を呼ぶ
            var move = pjMatchConnector.Origin - pbConnector.Origin;
            // Moves only when the gap exceeds 1e-9, so no zero-length translation is requested.
            if (move.GetLength() > 1e-9)
            {
                ElementTransformUtils.MoveElement(_doc, pb.Id, move);
            }

            // Geometry is regenerated after the move, and the connector is read again because the
            // earlier reference's origin was taken before the move.
            _doc.Regenerate();

            pbConnector = GetPbConnector(pb);
            if (pbConnector == null)
            {
                TaskDialog.Show("接続エラー", "PBコネクタの再取得に失敗しました。");
                return;
            }

            // 接続相手以外の既存接続を双方から切断
            DisconnectAllRefsExcept(pjMatchConnector, pbConnector);
            // Called in both directions, so each connector drops partners of the same domain and
            // type that belong to any element other than the other connector's owner.
            DisconnectAllRefsExcept(pbConnector, pjMatchConnector);

            if (CanConnect(pjMatchConnector, pbConnector))
            {
                try
                {
                    pjMatchConnector.ConnectTo(pbConnector);
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("接続エラー", "ConnectTo に失敗：" + ex.Message);
                }
            }
            else
            {
                TaskDialog.Show("接続エラー", "CanConnect に失敗（距離またはタイプ不一致）");
            }
        }

        /// <summary>接続可能性だけ確認する（安全な判定）</summary>
        private bool CanConnect(Autodesk.Revit.DB.Connector connectorA, Autodesk.Revit.DB.Connector connectorB)
        {
            // All three conditions must hold: same domain, same connector type, and origins less
            // than ConnectorTolerance apart; e.g. origins 0.5 apart pass, while 1.0 apart fail
            // because the comparison is strict.
            return connectorA.Domain == connectorB.Domain
                   && connectorA.ConnectorType == connectorB.ConnectorType
                   && connectorA.Origin.DistanceTo(connectorB.Origin) < ConnectorTolerance;
        }

        /// <summary>PB を PJ のコネクタ位置へ合わせて移動（Revit の再正規化を使わない単純移動）</summary>
        private void MovePbToPj(FamilyInstance pb, Element pj)
        {
            var pbConn = GetPbConnector(pb);
            if (pbConn == null) return;

            // _pjConnector フィールドに保存（後続の接続処理から参照）
            _pjConnector = GetPjConnector(pj, pbConn.Origin, pbConn);
            // The field is assigned before this null check, so a null result also clears any
            // earlier value.
            if (_pjConnector == null) return;

            // The translation equals the offset between the two origins, so the move brings the PB
            // connector origin onto the PJ connector origin.
            var move = _pjConnector.Origin - pbConn.Origin;
            if (move.GetLength() > 1e-9)
            {
                ElementTransformUtils.MoveElement(_doc, pb.Id, move);
            }
        }

        /// <summary>PB 用コネクタを取得（Description == "PB" で拾う）</summary>
        private Autodesk.Revit.DB.Connector? GetPbConnector(FamilyInstance pb)
        {
            var mepModel = pb.MEPModel;
            var conns = mepModel?.ConnectorManager;
            if (conns == null) return null;

            // Only the first connector described as "PB" is returned; any further "PB" connectors
            // are ignored.
            return conns.Connectors.Cast<Autodesk.Revit.DB.Connector>().FirstOrDefault(c => c.Description == "PB");
        }

        /// <summary>親PJから指定されたPBコネクタに対向し最も近い「PB接続口」を取得</summary>
        private Autodesk.Revit.DB.Connector? GetPjConnector(Element pj, XYZ pbConnectorOrigin, Autodesk.Revit.DB.Connector? pbConnector)
        {
            // PJ 側の MEPModel から "PB" のコネクタ群を取る
            if (!(pj is FamilyInstance famInst)) return null;
            // Only connectors whose Description is exactly "PB" are candidates. A PJ that is not a
            // FamilyInstance, or that has none, yields null.
            var pjConnectors = famInst.MEPModel?.ConnectorManager?.Connectors
                                .Cast<Autodesk.Revit.DB.Connector>()
                                .Where(c => c.Description == "PB")
                                .ToList();
            if (pjConnectors == null || pjConnectors.Count == 0) return null;

            // pbConnector が与えられていれば向きと位置で候補を絞る
            if (pbConnector != null)
            {
                var pbDirection = pbConnector.CoordinateSystem.BasisZ.Normalize();

                // PB の方向に対して対向関係（DotProduct <= -0.99）にある候補を抽出する
                var oppC = new List<Autodesk.Revit.DB.Connector>();
                // Facing candidates are sorted by distance to the PB origin, so the nearest facing
                // connector wins; e.g. facing connectors 2.0 and 0.5 away give the one at 0.5.
                oppC.AddRange(pjConnectors
                    .Where(c => c.CoordinateSystem.BasisZ.Normalize().DotProduct(pbDirection) <= OppositeDirectionThreshold)
                    .OrderBy(c => c.Origin.DistanceTo(pbConnectorOrigin)));

                // When nothing faces the PB, the nearest "PB" connector is used regardless of
                // direction.
                if (oppC.Any())
                {
                    return oppC.First();
                }

                // 対向の候補がなければ単純に位置で最も近いコネクタを返す
                return pjConnectors.OrderBy(c => c.Origin.DistanceTo(pbConnectorOrigin)).FirstOrDefault();
            }

            // pbConnector が無ければ位置で最も近いコネクタを返す
            return pjConnectors.OrderBy(c => c.Origin.DistanceTo(pbConnectorOrigin)).FirstOrDefault();
        }

        /// <summary>PJパラメータに基づくPJをバリデート</summary>
        private PluginJoinerModel? ValidatePjMapping(FamilyInstance pbInstance)
        {
            // The mapping is keyed by PB id; both null and InvalidElementId mean no PJ is mapped.
            var mappedPjId = _mappingService.GetPjByPb(pbInstance.Id);
            if (mappedPjId == null || mappedPjId == ElementId.InvalidElementId)
            {
                TaskDialog.Show("警告", $"PB（{pbInstance.Id}）に対するマッピングPJが見つかりません。");
                return null;
            }

            // A PJ absent from the provider's cached list gets a warning, and null is returned.
            var pjModel = _pjProvider.GetPjCached().FirstOrDefault(p => p.ElementId == mappedPjId);
            if (pjModel == null)
            {
                TaskDialog.Show("警告", $"PJ（{mappedPjId}）がモデル上に存在しません。");
                return null;
            }

            return pjModel;
        }

        /// <summary>PB の「PB」コネクタを全部取得して切断する（Disconnect 単体で）</summary>
        private void DisconnectAllPbConnectors(FamilyInstance pbInstance)
        {
            var conns = pbInstance.MEPModel?.ConnectorManager?.Connectors;
            if (conns == null) return;

            foreach (var c in conns.Cast<Autodesk.Revit.DB.Connector>())
            {
                // Only "PB" connectors are disconnected; other connectors on the PB keep their
                // links.
                if (c.Description != "PB") continue;

                // AllRefs から相手コネクタを取得して双方向に Disconnect (self/other)
                var refs = new List<Autodesk.Revit.DB.Connector>();
                // Partners owned by the PB itself are excluded. The refs are copied into a list
                // first, so disconnecting does not alter the collection being iterated.
                refs.AddRange(c.AllRefs.Cast<Autodesk.Revit.DB.Connector>().Where(r => r.Owner.Id != pbInstance.Id));
                foreach (var r in refs)
                {
                    try
                    {
                        // Each side is checked and disconnected separately. An exception for one
                        // partner shows a dialog and the loop moves on to the next.
                        if (c.IsConnectedTo(r)) c.DisconnectFrom(r);
                        if (r.IsConnectedTo(c)) r.DisconnectFrom(c);
                    }
                    catch (Exception ex)
                    {
                        TaskDialog.Show("切断エラー", $"PB({pbInstance.Id}) のコネクタ切断に失敗しました。\n{ex.Message}");
                    }
                }
            }
        }

        /// <summary>指定 except 以外の接続を切断（Disconnect 単体で）</summary>
        private void DisconnectAllRefsExcept(Autodesk.Revit.DB.Connector self, Autodesk.Revit.DB.Connector except)
        {
            var refs = new List<Autodesk.Revit.DB.Connector>();
            // Keeps only partners not owned by except's owner that also match self's domain and
            // connector type; links of another domain or type stay in place.
            refs.AddRange(self.AllRefs.Cast<Autodesk.Revit.DB.Connector>()
                          .Where(r => r.Owner?.Id == except.Owner?.Id ? false : true)
                          .Where(r => r.Domain == self.Domain && r.ConnectorType == self.ConnectorType));
            foreach (var r in refs)
            {
                // There is no try block here, so a failed disconnect throws to ConnectPbToPj and
                // then reaches the catch in ApplyPbConnection.
                if (self.IsConnectedTo(r)) self.DisconnectFrom(r);
                if (r.IsConnectedTo(self)) r.DisconnectFrom(self);
            }
        }

        /// <summary>高さパラメータを返す（取得できなければ 0）</summary>
        private double GetHeight(FamilyInstance pj)
        {
            // Reads "高さ" from the instance's type (Symbol), not from the instance; a null result
            // becomes 0.0.
            return RevitUtilities.GetNumericParam(pj.Symbol, "高さ", null) ?? 0.0;
        }

        /// <summary>PJ の高さ差分の半分だけ PB を PJ の Z 方向へ移動</summary>
        private void AdjustPbForHeightChange(FamilyInstance pj, FamilyInstance pb)
        {
            // An uncached PJ gives an old height of 0, so its whole current height counts as the
            // change.
            double oldHeight = _oldHeights.TryGetValue(pj.Id, out var h) ? h : 0.0;
            double heightDiff = GetHeight(pj) - oldHeight;
            // Differences under 1e-6 are treated as no change.
            if (Math.Abs(heightDiff) < 1e-6) return;

            var dir = pj.GetTransform().BasisZ.Normalize();
            // The PB moves by half the height change along the PJ's local Z axis; e.g. a height
            // going from 10 to 14 moves it 2 units along BasisZ, and 14 to 10 moves it 2 units the
            // other way.
            XYZ moveVec = dir * (heightDiff / 2.0);

            ElementTransformUtils.MoveElement(pj.Document, pb.Id, moveVec);
        }
    }
}
