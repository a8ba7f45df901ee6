/*
 * Applies the edited load list to the Revit model in one pass. ApplyModel reloads loads from the
 * load provider and runs three OK/Cancel confirmations, each throwing OperationCanceledException
 * on cancel, before it opens a single transaction. Inside that transaction it removes deleted and
 * unassigned PBs, deletes PBs of the wrong family and gives their loads temporary negative ids,
 * then creates a PB for every load with a negative id. It then applies types to start terminal
 * parts and PBs, refreshes ids through the returned terminal maps, reconnects, writes parameters
 * and commits. GetUpdatedLoads exposes the resulting list.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class ModelApplyService : IModelApplyService
    {
        private readonly Document _doc;
        private readonly ITrDefinitionProvider _trProvider;
        private readonly ITerminalPartProvider _terminalPartProvider;
        private readonly ILoadDefinitionProvider _loadProvider;
        private readonly IPbReconnectionService _pbReconnectionService;
        private readonly IPbPjMappingService _pbPjMappingService;
        private readonly IPbCreationService _pbCreationService;
        private readonly ITypeApplyService _typeApplyService;
        private readonly IPbTypeApplyService _pbTypeApplyService;

        /// <summary>
        /// Empty until ApplyModel replaces it with the provider's definitions, after which
        /// unassigned loads are removed from it; GetUpdatedLoads returns this same instance.
        /// </summary>
        private List<LoadModel> _loadModels = new List<LoadModel>();

        public ModelApplyService(Document doc, ITrDefinitionProvider trProvider, ITerminalPartProvider terminalPartProvider, ILoadDefinitionProvider loadProvider, IPbReconnectionService pbReconnectionService, IPbPjMappingService pbPjMappingService, IPbCreationService pbCreationService, ITypeApplyService typeApplyService, IPbTypeApplyService pbTypeApplyService)
        {
            _doc = doc;
            _trProvider = trProvider;
            _terminalPartProvider = terminalPartProvider;
            _loadProvider = loadProvider;
            _pbReconnectionService = pbReconnectionService;
            _pbPjMappingService = pbPjMappingService;
            _pbCreationService = pbCreationService;
            _typeApplyService = typeApplyService;
            _pbTypeApplyService = pbTypeApplyService;
        }

        /// <summary>
        /// All confirmations run before t.Start, so cancelling leaves the model untouched. Any
        /// exception thrown after the start leaves the using block and disposes the transaction
        /// without Commit, which Revit rolls back. deletedLoads is used only to delete their PB
        /// elements.
        /// </summary>
        public void ApplyModel(List<LoadModel> deletedLoads)
        {
            _loadModels = _loadProvider.GetLoadDefinitions();

            // 系統未設定確認
            ConfirmUnassignedPb();

            // AF未設定確認
            ConfirmUnsetAf();

            // 設定タイプ.取得(タイプ上限値超過チェック)
            ConfirmOverloads();

            // トランザクション開始
            using Transaction t = new Transaction(_doc, "モデルに反映");
            t.Start();

            // 削除された負荷の反映
            DeletePbInstances(deletedLoads);

            // 系統未設定負荷の削除
            DeleteUnassignedPbInstances();
            // The previous step drops only loads whose element was found. This one drops the
            // remaining unassigned loads that have negative ids.
            DeleteUnassignedNewLoads();

            // 型式不一致のPBを再配置
            RecreateCrossTypePbs();

            // 新規PBの作成
            foreach (var load in _loadModels)
            {
                // ブレーカで更新不要
                if (load.TerminalPart == null) continue;

                // 新規PBの作成
                if (load.ElementId.Value < 0)
                {
                    // Negative ids mark loads without a PB element: new loads and those
                    // RecreateCrossTypePbs just deleted. This loop must therefore run after that
                    // method.
                    CreateNewPb(load);
                }
            }

            // 起点盤かつ既存配線のみ取得
            var targetTerminalParts = _terminalPartProvider.GetStartTerminalPartsOnly(_trProvider.GetTrDefinitions());

            // Type変更前に元PBの「PanelBottom+Height/2」をキャッシュ
            foreach (var partModel in targetTerminalParts)
            {
                if (partModel.FamilyInstance == null) continue;
                _pbReconnectionService.CacheOldHeight(partModel.FamilyInstance);
            }

            // Type適用
            var typeApplyResults = new List<ApplyTypeResult>();
            foreach (var partModel in targetTerminalParts)
            {
                string origTypeName = partModel.FamilyInstance.Symbol.Name;
                // The type name is built from phase, cable spec, bus size and the current type
                // name. int.Parse throws on a non-numeric BusSize, which aborts the whole
                // transaction.
                var opt = new TypeApplyOptions(TypeNameGenerator.Generate(partModel.Phase, partModel.CableSpec, int.Parse(partModel.BusSize), origTypeName));
                var result = _typeApplyService.ApplyType(partModel, opt);
                typeApplyResults.Add(result);
            }

            // PartModelの更新
            foreach (var result in typeApplyResults)
            {
                // The terminal map from each result goes to both services, which update their
                // stored element ids from it before PB types and connections are applied.
                var terminalMap = result.TerminalMap;

                // 接続線の更新
                _terminalPartProvider.RefreshElementIds(terminalMap);

                // PJ-PB対応辞書の更新
                _pbPjMappingService.UpdateSystemIds(terminalMap);
            }

            // PBのタイプ適用
            foreach (var load in _loadModels)
            {
                if (load.TerminalPart == null) continue;
                // PB types are applied to every assigned load before any reconnection starts in
                // the next loop.
                _pbTypeApplyService.ApplyPbType(load);
            }

            // PebのTypeおよび位置更新を経て再接続
            foreach (var load in _loadModels)
            {
                if (load.TerminalPart == null) continue;
                _pbReconnectionService.ApplyPbConnection(load);
            }

            // 接続線のレベル取得(位置/角度を指定できないため)
            foreach (var load in _loadModels)
            {
                // This loop covers every load, including those without a terminal part. A load
                // whose element or PB connector is missing is skipped.
                var fi = _doc.GetElement(load.ElementId) as FamilyInstance;
                if (fi == null) continue;

                // Takes the first connector whose Description is exactly "PB"; its origin Z
                // becomes the load's connector elevation.
                var PBCon = fi.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>().FirstOrDefault(c => c.Description == "PB");
                if (PBCon == null) continue;

                load.SetConnectorElevation(PBCon.Origin.Z);
            }

            // PB更新
            UpdatePbParameters();

            // 起動盤の更新
            UpdateTerminalPartParameters();

            // TRの配線サイズ更新処理
            UpdateTrParameters();
            // Regenerates before committing, so the changes made above are resolved inside this
            // transaction.
            _doc.Regenerate();

            // トランザクション終了
            t.Commit();
        }

        /// <summary>
        /// Returns the working list itself; after ApplyModel it no longer holds the unassigned
        /// loads removed there.
        /// </summary>
        public List<LoadModel> GetUpdatedLoads()
        {
            return _loadModels;
        }

        private void ConfirmUnassignedPb()
        {
            // A null terminal part counts as unassigned, the same test the two delete steps use,
            // so the warning covers the loads those steps act on.
            if (_loadModels.Any(load => string.IsNullOrWhiteSpace(load.TerminalPart?.SystemNumber)))
            {
                var result = MessageBox.Show(
                    "系統未設定の負荷が存在します。\n" +
                    "このままモデルに反映すると以下の処理が行われます。\n\n" +
                    "・既存負荷：プロジェクト上のファミリインスタンスと負荷の情報を削除\n" +
                    "・新規負荷：負荷の情報を削除\n\n" +
                    "よろしいでしょうか？",
                    "系統未設定負荷の確認",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);

                // Any answer other than OK, including closing the dialog, cancels by throwing.
                if (result != MessageBoxResult.OK)
                    throw new OperationCanceledException("モデル反映をキャンセルしました。");
            }
        }

        private void ConfirmUnsetAf()
        {
            // Only assigned loads are checked, because unassigned ones are deleted anyway. NaN
            // marks an unset AF.
            if (_loadModels.Any(load => !string.IsNullOrWhiteSpace(load.TerminalPart?.SystemNumber)
                && double.IsNaN(load.PbCapacityAf)))
            {
                var result = MessageBox.Show(
                    "分岐容量（AF）が未設定の負荷があります。\n" +
                    "このままモデルに反映すると、負荷電流に基づき直近上位のAF定格値が自動設定されます。\n" +
                    "処理を続行してよろしいですか？",
                    "分岐容量未設定負荷の確認",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.OK)
                    throw new OperationCanceledException("モデル反映をキャンセルしました。");
            }
        }

        private void ConfirmOverloads()
        {
            // Keeps assigned loads with a positive, non-NaN current and sets two flags. ExceedsMax
            // is set when the current is at or above the bus spec's maximum rating.
            // ExceedsAssigned is set when an AF is set and the current is strictly above it. With
            // AF 100 and maximum 400, a 100 A load sets neither flag; a 400 A load sets both.
            var overloads = _loadModels
                .Where(load => load.TerminalPart != null && load.LoadCurrent > 0 && !double.IsNaN(load.LoadCurrent))
                .Select(load =>
                {
                    var busSpec = load.TerminalPart?.BusSpec;
                    double maxRating = _pbTypeApplyService.GetMaxRating(busSpec);
                    return new
                    {
                        Name = string.IsNullOrWhiteSpace(load.LoadName) ? "名称未設定" : load.LoadName,
                        Current = load.LoadCurrent,
                        AssignedAf = load.PbCapacityAf,
                        MaxRating = maxRating,
                        ExceedsMax = load.LoadCurrent >= maxRating,
                        ExceedsAssigned = !double.IsNaN(load.PbCapacityAf) && load.LoadCurrent > load.PbCapacityAf
                    };
                })
                .Where(overload => overload.ExceedsMax || overload.ExceedsAssigned)
                .OrderByDescending(x => x.Current)
                .ToList();

            if (overloads.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine("以下の負荷で、負荷電流の値が分岐容量（AF）の定格値を超えています。");
                sb.AppendLine($"対象件数：{overloads.Count} 件");
                const int maxDisplay = 30;
                // With 45 overloads, the count line reads 45, the 30 highest currents are listed
                // and the note reports 15 omitted.
                if (overloads.Count > maxDisplay)
                {
                    sb.AppendLine($"（先頭 {maxDisplay} 件を表示、残り {overloads.Count - maxDisplay} 件は省略）");
                }
                sb.AppendLine();
                foreach (var overload in overloads.Take(maxDisplay))
                {
                    var details = new List<string>();
                    if (overload.ExceedsAssigned)
                    {
                        var afInfo = double.IsNaN(overload.AssignedAf) ? "" : $"（割当AF {overload.AssignedAf}AF）";
                        details.Add($"割当AF超過{afInfo}");
                    }
                    if (overload.ExceedsMax)
                    {
                        details.Add($"定格上限 {overload.MaxRating}AF 以上");
                    }
                    var detailStr = details.Count > 0 ? $"（{string.Join(", ", details)}）" : "";
                    // The current is shown with two decimals, so 12.3 appears as 12.30.
                    sb.AppendLine($"・{overload.Name} : {overload.Current:F2} A {detailStr}");
                }
                sb.AppendLine();
                sb.AppendLine("このままモデルに反映すると、分岐容量の直近上位のAFタイプを適用して処理を続行します。（既に最大AF値を超えている場合は型式ごとの最大タイプを適用）");
                sb.AppendLine("処理を続行してよろしいですか？");

                var result = MessageBox.Show(
                    sb.ToString(),
                    "PB定格超過の確認",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.OK)
                    throw new OperationCanceledException("モデル反映をキャンセルしました。");
            }
        }

        /// <summary>
        /// pbId keeps the negative id, because CreatePbInstance gives the load its new id and the
        /// mapping must be moved from the old key to the new one.
        /// </summary>
        private void CreateNewPb(LoadModel load)
        {
            var pbId = load.ElementId;

            // PJ取得
            var pjId = _pbPjMappingService.GetPjByPb(pbId);
            // A missing or invalid PJ throws and aborts the whole apply.
            if (pjId == null || pjId == ElementId.InvalidElementId)
                throw new InvalidOperationException($"Load {load.LoadName} に対応するPJが見つかりません");

            var pj = _doc.GetElement(pjId) as FamilyInstance
                ?? throw new InvalidOperationException($"PJ({pjId}) がモデル上に存在しません");

            // PB生成
            _pbCreationService.CreatePbInstance(_doc, load, pj);

            // PJ,PBの対応辞書更新（生成したPB.ElementIdが採番されたので）
            _pbPjMappingService.UpdatePbId(pbId, load.ElementId);
        }

        private void UpdatePbParameters()
        {
            foreach (var load in _loadModels)
            {
                var element = _doc.GetElement(load.ElementId);
                if (element == null) continue;
                // ブレーカで更新不要
                if (load.TerminalPart == null) continue;

                // 負荷単位フラグ / 接続先負荷容量
                RevitUtilities.SetLoadUnitFlag(element, load.PowerCapacity, "kVA", "kW");
                // A null Capacity is treated as NaN, so only a set capacity is written, as its
                // ToString text.
                if (!double.IsNaN(load.Capacity ?? double.NaN))
                    RevitUtilities.UpdateInstanceParam(element, "接続先負荷容量", load.Capacity.ToString());

                // 盤名称
                if (!string.Equals(load.LoadName, DefaultName))
                    RevitUtilities.UpdateInstanceParam(element, "盤名称", load.LoadName);

                // 需要率
                RevitUtilities.UpdateInstanceParam(element, "需要率", load.DemandFactor.ToString());

                // 系統番号
                RevitUtilities.UpdateInstanceParam(element, "系統No", load.TerminalPart.SystemNumber);
                // When Eps is null, null is passed as the room name.
                RevitUtilities.UpdateInstanceParam(element, "部屋名", load.TerminalPart.Eps?.RoomName);

                // AF
                if (!double.IsNaN(load.PbCapacityAf))
                    RevitUtilities.SetDoubleParamType(element, "AF", load.PbCapacityAf);
            }
        }

        private void UpdateTrParameters()
        {
            foreach (var tr in _trProvider.GetTrDefinitions())
            {
                // TR definitions without a voltage are skipped; the others write their voltage in
                // volts.
                if (double.IsNaN(tr.Voltage)) continue;
                var el = _doc.GetElement(tr.ElementId);
                if (el != null)
                {
                    RevitUtilities.SetNumericParam(el, "定格入力電圧", tr.Voltage, UnitTypeId.Volts);
                }
            }
        }

        private void UpdateTerminalPartParameters()
        {
            // Fetched anew after the type application and id refresh, so the lookups use the
            // provider's data as it stands at that point.
            var parts = _terminalPartProvider
                .GetStartTerminalPartsOnly(_trProvider.GetTrDefinitions());

            foreach (var partModel in parts)
            {
                var element = _doc.GetElement(partModel.ElementId);
                if (element != null)
                {
                    // ケーブルサイズ
                    RevitUtilities.UpdateInstanceParam(element, "ケーブルサイズ", partModel.CableSize.ToString());

                    // 使用本数
                    RevitUtilities.UpdateInstanceParam(element, "使用本数", partModel.CableCount.ToString());

                    // 力率
                    RevitUtilities.UpdateInstanceParam(element, "力率", partModel.PowerFactor.ToString());
                }
            }
        }

        private void RecreateCrossTypePbs()
        {
            // Temporary ids count down from -10000: the first mismatched PB gets -10000 and the
            // second -10001. This keeps them negative and distinct, so the creation loop in
            // ApplyModel picks them up.
            int tempIdCounter = -10000;

            foreach (var load in _loadModels.ToList())
            {
                if (load.TerminalPart == null) continue;
                // Loads that already have a negative id get a new PB anyway, so they are skipped.
                if (load.ElementId.Value < 0) continue;

                var fi = _doc.GetElement(load.ElementId) as FamilyInstance;
                if (fi == null) continue;

                var currentFamilyName = fi.Symbol.Family.Name;
                var expectedFamilyName = GetExpectedPbFamilyName(load.TerminalPart.BusSpec);

                // Compares case-insensitively against SS-T_PB for SST bus specs and against
                // E-BD_PB for all others.
                if (!string.Equals(currentFamilyName, expectedFamilyName, StringComparison.OrdinalIgnoreCase))
                {
                    var oldId = load.ElementId;

                    // If deletion fails, the load keeps its id and mapping, so its existing PB
                    // stays.
                    try { _doc.Delete(fi.Id); }
                    catch (Exception ex) { TaskDialog.Show("削除エラー", $"型式不一致のPB(ID: {fi.Id}) の削除に失敗しました。\n{ex.Message}"); continue; }

                    var tempId = new ElementId((long)tempIdCounter--);
                    load.SetElementId(tempId);
                    // Moving the mapping to the temporary id lets CreateNewPb find the PJ through
                    // GetPjByPb.
                    _pbPjMappingService.UpdatePbId(oldId, tempId);
                }
            }
        }

        private static string GetExpectedPbFamilyName(string busSpec) =>
            BusSpecHelper.IsSst(busSpec) ? "SS-T_PB" : "E-BD_PB";

        private const string DefaultName = "名称未設定";
        private const string EbdPbFamilyName = "E-BD_PB";
        private const string SstPbFamilyName = "SS-T_PB";

        /// <summary>
        /// 削除された負荷を反映
        /// </summary>
        private void DeletePbInstances(List<LoadModel> deletedLoads)
        {
            // Each deleted load whose element still exists is removed. A failure is shown in a
            // dialog and the loop continues.
            foreach (var load in deletedLoads)
            {
                var element = _doc.GetElement(load.ElementId);
                if (element != null)
                {
                    try
                    {
                        _doc.Delete(element.Id);
                    }
                    catch (Exception ex)
                    {
                        TaskDialog.Show("削除エラー", $"PB(ID: {element.Id}) の削除に失敗しました。\n{ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// 系統未設定の負荷を反映
        /// </summary>
        private void DeleteUnassignedPbInstances()
        {
            var deleted = new List<LoadModel>();

            foreach (var load in _loadModels)
            {
                // 起動盤未接続=未設定の負荷
                if (string.IsNullOrWhiteSpace(load.TerminalPart?.SystemNumber))
                {
                    var element = _doc.GetElement(load.ElementId);
                    if (element != null)
                    {
                        try
                        {
                            _doc.Delete(element.Id);
                        }
                        catch (Exception ex)
                        {
                            TaskDialog.Show("削除エラー", $"PB(ID: {element.Id}) の削除に失敗しました。\n{ex.Message}");
                        }
                        // The load leaves the list whenever its element was found, even if the
                        // delete threw and was reported.
                        deleted.Add(load);
                    }
                }
            }

            // _loadModels からも除外
            foreach (var d in deleted)
            {
                // Removal waits until after the loop, because changing a List while enumerating it
                // throws.
                _loadModels.Remove(d);
            }
        }

        /// <summary>
        /// ProjectElementが無い新規負荷を削除
        /// </summary>
        private void DeleteUnassignedNewLoads()
        {
            var deletedNew = new List<LoadModel>();

            foreach (var load in _loadModels)
            {
                bool isNew = load.ElementId.Value < 0;
                bool isUnassigned = string.IsNullOrWhiteSpace(load.TerminalPart?.SystemNumber);

                if (isNew && isUnassigned)
                {
                    deletedNew.Add(load);
                }
            }

            foreach (var d in deletedNew)
            {
                _loadModels.Remove(d);
            }
        }
    }
}
