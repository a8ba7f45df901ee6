/*
 * Builds and caches models of cable tray fittings flagged as run terminals ("系統端点") in the active
 * Revit document, attaching busduct and cable impedance looked up from dictionaries that callers
 * must fill through the Set methods before the first build. GetAllValidTerminalParts reads the
 * fittings, converts each into a TerminalPartModel, keeps only pairs linked through the connector
 * network under one system number, and marks the member of each pair nearer its transformer as the
 * start. The start/end queries and validation dialogs all read that cached list, and the
 * cable-error list recorded while building is later narrowed to start parts. The Refresh methods
 * update the cached models in place.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObteRo.Services.VoltageDropCalculation
{
    /// <summary>
    /// 端部パーツ情報を提供するサービス実装
    /// </summary>
    public class TerminalPartProvider : ITerminalPartProvider
    {
        /// <summary>
        /// Busduct impedance keyed by phase count, type name and rated current concatenated; filled
        /// by SetBusductSpec or replaced wholesale by RefreshImpedanceFromDict.
        /// </summary>
        public Dictionary<string, (double Resistance, double Reactance)> BusductSpecDict { get; }
        /// <summary>
        /// Cable impedance keyed by labels in the "size mm²x count" form produced by
        /// ConvertCableSizeLabel.
        /// </summary>
        public Dictionary<string, (double R, double X)> CableSpecDict { get; }
        /// <summary>
        /// Maps a distribution-method value to the cable types registered for it, in registration
        /// order.
        /// </summary>
        public Dictionary<string, List<string>> WiringCableDict { get; }
        /// <summary>
        /// Null until the first build; once set it is returned on every later call, so the
        /// trDefinitions passed afterwards are not used to rebuild.
        /// </summary>
        private List<TerminalPartModel> _cachedParts;
        private readonly VoltageDropSettings _settings;
        private readonly FloorService _floorService;
        /// <summary>
        /// Element ids of parts whose cable label had no entry in CableSpecDict; filled during
        /// model building and later replaced by its start-part subset.
        /// </summary>
        private List<ElementId> _cableErrorList;

        public TerminalPartProvider(VoltageDropSettings settings, FloorService floorService)
        {
            _settings = settings;
            _floorService = floorService;
            BusductSpecDict = new Dictionary<string, (double, double)>();
            CableSpecDict = new Dictionary<string, (double, double)>();
            WiringCableDict = new Dictionary<string, List<string>>();
            _cableErrorList = new List<ElementId>();
        }

        /// <summary>
        /// Builds the list only once: later calls return the same list object, so spec dictionaries
        /// added afterwards do not affect it until RefreshImpedanceFromDict or a new provider.
        /// </summary>
        public List<TerminalPartModel> GetAllValidTerminalParts(List<TrDefinition> trDefinitions)
        {
            if (_cachedParts != null) return _cachedParts;

            var instances = GetAllTerminalPartInstancesFromRevit();
            var models = ConvertToTerminalPartModels(instances, trDefinitions);
            // Connectivity filtering runs before start flags are assigned, so only parts that
            // found a matching partner take part in the start/end decision.
            _cachedParts = FilterByConnectivity(models);
            AssignStartPartFlags(_cachedParts, trDefinitions);

            return _cachedParts;
        }

        public TerminalPartModel FindClosestTerminalPartToTr(string trName, XYZ trLocation, List<TrDefinition> trDefinitions)
        {
            // Only start parts are considered, and the group name must equal trName exactly;
            // yields null when none match.
            return GetStartTerminalPartsOnly(trDefinitions)
                .Where(p => p.GroupName == trName && p.Location != null)
                .OrderBy(p => p.Location.DistanceTo(trLocation))
                .FirstOrDefault();
        }

        /// <summary>
        /// Groups the filtered parts by system number, and for every group that does not hold
        /// exactly two parts, shows the offending numbers with their counts, then throws so the
        /// calculation stops.
        /// </summary>
        public void ShowSystemNumberValidationErrors(List<TrDefinition> trDefinitions)
        {
            var parts = GetAllValidTerminalParts(trDefinitions);
            var groups = GroupPartsBySystemNumber(parts);
            var invalidGroups = GetInvalidSystemGroups(groups);

            // Parts with a blank system number are left out of grouping, so they never trigger
            // this error.
            if (invalidGroups.Count == 0) return;

            string errorDetails = "以下の系統Noについて、端部パーツが2つ存在しません（始端・終端が特定できません）。\n\n"
                + string.Join("\n", invalidGroups.Select(g => $"・{g.Key}（{g.Count()}個）"));

            var dlg = new TaskDialog("端部パーツ構成エラー")
            {
                MainInstruction = "端部パーツの構成に問題があります。",
                MainContent = errorDetails,
                CommonButtons = TaskDialogCommonButtons.Ok
            };
            dlg.Show();

            throw new InvalidOperationException("端部パーツの構成にエラーがあります。");
        }

        /// <summary>
        /// Only messages from start parts are reported, and the method only warns: the default
        /// power factor was already substituted when the models were built.
        /// </summary>
        public void ValidatePowerFactor(List<TrDefinition> trDefinitions)
        {
            var startParts = GetStartTerminalPartsOnly(trDefinitions);

            List<string> allValidationMessages =
                startParts.SelectMany(p => p.ValidationMessages).ToList();

            if (allValidationMessages.Count == 0)
                return;

            string message =
                $"以下の端部パーツは力率が不正（0 または 0〜1 の範囲外）です。\n" +
                $"iniファイルのデフォルト値（{_settings.DefaultPowerFactor:F2}）を使用します。\n\n" +
                string.Join("\n", allValidationMessages);

            var dlg = new TaskDialog("力率パラメータの警告")
            {
                MainInstruction = "端部パーツの力率に問題があります。",
                MainContent = message,
                CommonButtons = TaskDialogCommonButtons.Ok
            };
            dlg.Show();
        }

        /// <summary>
        /// Collects every cable tray fitting instance in the document that passes
        /// IsTerminalPartElement, so each one has the terminal flag set and a non-blank group.
        /// </summary>
        private List<FamilyInstance> GetAllTerminalPartInstancesFromRevit()
        {
            var instances = new List<FamilyInstance>();
            instances.AddRange(
                new FilteredElementCollector(RevitApi.Doc)
                    .OfCategory(BuiltInCategory.OST_CableTrayFitting)
                    .WhereElementIsNotElementType()
                    .OfType<FamilyInstance>()
                    .Where(IsTerminalPartElement));
            return instances;
        }

        /// <summary>
        /// Turns each fitting into a TerminalPartModel; any part lacking a primary connector or a
        /// busduct spec entry aborts the whole conversion with an exception.
        /// </summary>
        private List<TerminalPartModel> ConvertToTerminalPartModels(List<FamilyInstance> instances, List<TrDefinition> trDefinitions)
        {
            List<TerminalPartModel> models = new List<TerminalPartModel>();
            foreach (var fi in instances)
            {
                double zCoord = RevitUtilities.GetZCoordinate(fi);
                var floor = _floorService.FindNearestFloorBelow(zCoord);

                string group = RevitUtilities.GetStringParam(fi, "グループ");
                // A missing system number becomes the fixed placeholder, so such parts still group
                // together under that text instead of being dropped as blank.
                string sysNo = RevitUtilities.GetStringParam(fi, "系統No") ?? "名称未設定";
                string rating = RevitUtilities.GetStringParamType(fi, "定格電流");
                string typeName = RevitUtilities.GetStringParamType(fi, "型式");
                XYZ location = (fi.Location as LocationPoint)?.Point ?? XYZ.Zero;

                // ケーブルサイズ情報の取得
                string cableSize = RevitUtilities.GetStringParamFamily(fi, "ケーブルサイズ");
                // NaN marks a size that is blank or not parseable as a double; the raw strings are
                // still used for the label below.
                double cableSizeValue = double.NaN;
                if (!string.IsNullOrWhiteSpace(cableSize) && double.TryParse(cableSize, out double size))
                {
                    cableSizeValue = size;
                }
                string cableCount = RevitUtilities.GetStringParamFamily(fi, "使用本数");
                double cableCountValue = double.NaN;
                if (!string.IsNullOrWhiteSpace(cableCount) && double.TryParse(cableCount, out double size2))
                {
                    cableCountValue = size2;
                }

                // Built from the raw strings, not the parsed numbers, so a non-numeric size still
                // yields a label and a CableSpecDict lookup.
                string? cableLabel = ConvertCableSizeLabel(cableCount, cableSize);

                string? cableType = null;

                string? wiring = RevitUtilities.GetStringParamType(fi, "配電方式");

                if (wiring != null && WiringCableDict.ContainsKey(wiring))
                {
                    // Takes the first cable type registered for this distribution method; an
                    // unknown or missing method gives an empty string rather than null.
                    cableType = WiringCableDict[wiring][0];
                }
                else
                {
                    cableType = string.Empty;
                }


                // 最も近いTrを検索
                var trDef = trDefinitions
                    .Where(t => t.TrName == group && t.Location != null)
                    .OrderBy(t => t.Location.DistanceTo(location))
                    .FirstOrDefault();

                // A missing power factor becomes NaN, which together with zero marks the value
                // invalid and substitutes the configured default.
                double powerFactor = RevitUtilities.GetNumericParam(fi, "力率", null).GetValueOrDefault(double.NaN);
                bool isInvalid = !TerminalPartModel.IsValidPowerFactor(powerFactor) || (powerFactor == 0);

                double effectivePower = isInvalid ? _settings.DefaultPowerFactor : powerFactor;


                double scaledR = double.NaN;

                // ターミナル情報を取得するため、元のElementからコネクタ情報を取得
                var connector = RevitUtilities.GetPrimaryConnector(fi)
                    ?? throw new InvalidOperationException($"端部パーツの主コネクタが見つかりませんでした。");


                var countPhase = ExtractPhaseInfo(fi);   // nullable int
                var phase = TerminalPartModel.ConvertToPhaseType(countPhase);

                bool cableSpecMissing = false;
                double? cableR = null;
                double? cableX = null;

                // Key is phase count, type name and rating joined with no separator, for example
                // phase 3, type "A", rating "800" gives "3A800"; a null phase contributes an empty
                // string because Nullable<int>.ToString returns "".
                var key = countPhase.ToString()
                    + typeName
                    + rating;

                // 必須仕様の存在チェック
                _ = BusductSpecDict[key];
                _ = BusductSpecDict[countPhase.ToString() + typeName + rating];

                // An empty label means count or size is missing; that case is reported through
                // CheckCableValue rather than the cable error list.
                if (!string.IsNullOrEmpty(cableLabel))
                {
                    if (CableSpecDict.ContainsKey(cableLabel))
                    {
                        cableR = CableSpecDict[cableLabel].R;
                        cableX = CableSpecDict[cableLabel].X;
                    }
                    else
                    {
                        cableSpecMissing = true;
                    }
                }

                // The start flag starts false and is set later by AssignStartPartFlags.
                var part = new TerminalPartModel(
                    floor,
                    sysNo,
                    group,
                    location,
                    fi.Id,
                    trDef,
                    false,
                    null,
                    effectivePower,
                    scaledR,
                    typeName,
                    rating,
                    BusductSpecDict[countPhase.ToString() + typeName + rating].Resistance,
                    BusductSpecDict[countPhase.ToString() + typeName + rating].Reactance,
                    fi,
                    connector,
                    phase,
                    CheckCableValue(cableCount, cableSize),
                    cableLabel,
                    cableType,
                    cableSizeValue,
                    cableCountValue,
                    cableR,
                    cableX
                )
                {
                    Material = RevitUtilities.GetStringParamType(fi, "材質") ?? string.Empty
                };

                // The message records the raw value, or "未設定" when it was NaN, so the warning
                // dialog shows what was actually read.
                if (isInvalid)
                {
                    part.ValidationMessages.Add($"系統No: {sysNo}, ElementId: {fi.Id}（力率: {(double.IsNaN(powerFactor) ? "未設定" : powerFactor.ToString("F2"))}）");
                }

                if (cableSpecMissing)
                {
                    if (_cableErrorList == null) _cableErrorList = new List<ElementId>();
                    _cableErrorList.Add(fi.Id);
                }
                models.Add(part);
            }

            return models;
        }

        /// <summary>
        /// For each system number with exactly two parts, marks as start the one nearer the
        /// location of the first transformer definition named by the first part's group; ties go to
        /// the first part, and a part without a location counts as infinitely far.
        /// </summary>
        private void AssignStartPartFlags(List<TerminalPartModel> parts, List<TrDefinition> trDefinitions)
        {
            var grouped = parts.Where(p => !string.IsNullOrWhiteSpace(p.SystemNumber))
                               .GroupBy(p => p.SystemNumber);

            foreach (var group in grouped)
            {
                // Groups of any other size get no start part here;
                // ShowSystemNumberValidationErrors reports them.
                if (group.Count() != 2) continue;

                var first = group.ElementAt(0);
                var second = group.ElementAt(1);

                var trLocation = FindTrLocation(first.GroupName, trDefinitions);
                // Without a transformer location neither part becomes a start, so both appear
                // among end parts.
                if (trLocation == null) continue;

                double distFirst = first.Location?.DistanceTo(trLocation) ?? double.MaxValue;
                double distSecond = second.Location?.DistanceTo(trLocation) ?? double.MaxValue;

                if (distFirst <= distSecond)
                    first.SetAsStart();
                else
                    second.SetAsStart();
            }
        }

        /// <summary>
        /// Triggers the cached build if needed, so it can be the first call made on the provider.
        /// </summary>
        public List<TerminalPartModel> GetStartTerminalPartsOnly(List<TrDefinition> trDefinitions)
        {
            List<TerminalPartModel> startParts = new List<TerminalPartModel>();
            startParts.AddRange(GetAllValidTerminalParts(trDefinitions).Where(p => p.IsStart));
            return startParts;
        }

        public List<TerminalPartModel> GetEndTerminalPartsOnly(List<TrDefinition> trDefinitions)
        {
            List<TerminalPartModel> endParts = new List<TerminalPartModel>();
            endParts.AddRange(GetAllValidTerminalParts(trDefinitions).Where(p => !p.IsStart));
            return endParts;
        }

        /// <summary>
        /// Keeps a part only when tracing from its primary connector reaches another terminal part
        /// in the list with the same system number; both ends of such a pair are kept together. For
        /// example, terminals A and B joined through fittings with system number "1" both survive,
        /// while a lone terminal C is dropped.
        /// </summary>
        private static List<TerminalPartModel> FilterByConnectivity(List<TerminalPartModel> parts)
        {
            var elementDict = parts.ToDictionary(p => p.ElementId);
            var validIds = new HashSet<ElementId>();

            foreach (var part in parts)
            {
                if (string.IsNullOrWhiteSpace(part.SystemNumber)) continue;
                // A part already accepted as someone's partner is not traced again.
                if (validIds.Contains(part.ElementId)) continue;

                var partnerId = FindConnectedTerminalPartId(part);
                if (partnerId == null) continue;
                // A partner outside the list (not collected as a terminal part) does not validate
                // the pair.
                if (!elementDict.TryGetValue(partnerId, out var partner)) continue;
                if (partner.SystemNumber != part.SystemNumber) continue;

                validIds.Add(part.ElementId);
                validIds.Add(partnerId);
            }

            var resultList = new List<TerminalPartModel>();
            resultList.AddRange(parts.Where(p => validIds.Contains(p.ElementId)));

            return resultList;
        }

        /// <summary>
        /// Walks the connector chain one element at a time from the terminal's primary connector
        /// and returns the id of the first terminal part reached, or null at a dead end, a repeated
        /// element, or an element with no usable connectors.
        /// </summary>
        private static ElementId FindConnectedTerminalPartId(TerminalPartModel terminal)
        {
            var visited = new HashSet<ElementId> { terminal.ElementId };
            Connector connector = terminal.PrimaryConnector;
            ElementId prevId = terminal.ElementId;

            while (true)
            {
                // Takes the first connector attached to the current one that belongs to a
                // different element than the one just left, skipping connectors described as "PB".
                var inbound = connector?.AllRefs
                                         .Cast<Connector>()
                                         .FirstOrDefault(c => c.Owner.Id != prevId &&
                                                              c.Description != "PB");
                if (inbound == null) return null;

                var owner = inbound.Owner;
                // The visited set stops the walk from looping forever around a closed ring of
                // fittings.
                if (visited.Contains(owner.Id)) return null;
                visited.Add(owner.Id);

                if (IsTerminalPartElement(owner))
                    return owner.Id;

                var conns = (owner as FamilyInstance)?.MEPModel?.ConnectorManager?.Connectors;
                if (conns == null || conns.Size == 0) return null;

                // Leaves the intermediate element through its first other non-"PB" connector, so
                // at a branch only one path is followed.
                var outbound = conns.Cast<Connector>()
                                    .FirstOrDefault(c => c.Id != inbound.Id &&
                                                         c.Description != "PB");
                if (outbound == null) return null;

                connector = outbound;
                prevId = owner.Id;
            }
        }

        /// <summary>
        /// Used both to collect terminals and to recognise the end of a connector walk, so the two
        /// always agree on what counts as a terminal.
        /// </summary>
        private static bool IsTerminalPartElement(Element element)
        {
            if (element is not FamilyInstance fi) return false;
            if (RevitUtilities.GetBoolParam(fi, "系統端点") != true) return false;
            return !string.IsNullOrWhiteSpace(RevitUtilities.GetStringParam(fi, "グループ"));
        }

        private XYZ FindTrLocation(string trName, List<TrDefinition> trDefinitions)
        {
            // Returns the location of the first definition with that name, or null when there is
            // none or it has no location.
            return trDefinitions.FirstOrDefault(t => t.TrName == trName)?.Location;
        }

        private List<IGrouping<string, TerminalPartModel>> GroupPartsBySystemNumber(List<TerminalPartModel> parts)
        {
            var groupList = new List<IGrouping<string, TerminalPartModel>>();
            groupList.AddRange(
                parts.Where(p => !string.IsNullOrWhiteSpace(p.SystemNumber))
                     .GroupBy(p => p.SystemNumber));
            return groupList;
        }

        /// <summary>
        /// Any count other than two, including a single part or three or more sharing a number,
        /// marks the group invalid.
        /// </summary>
        private List<IGrouping<string, TerminalPartModel>> GetInvalidSystemGroups(List<IGrouping<string, TerminalPartModel>> groups)
        {
            var invalidList = new List<IGrouping<string, TerminalPartModel>>();
            invalidList.AddRange(groups.Where(g => g.Count() != 2));
            return invalidList;
        }

        public void SetBusductSpec(string key, double resistance, double reactance)
        {
            BusductSpecDict[key] = (resistance, reactance);
        }

        /// <summary>
        /// Appends to an existing list, so the first cable type registered for a distribution
        /// method is the one models pick up.
        /// </summary>
        public void SetCableAndWire(string Wiring, string CableType)
        {
            if (WiringCableDict.TryGetValue(Wiring, out List<string> exists))
            {
                exists.Add(CableType);
            }
            else
            {
                WiringCableDict[Wiring] = new List<string> { CableType };
            }
        }

        public void SetCableSpec(string key, double resistance, double reactance)
        {
            CableSpecDict[key] = (resistance, reactance);
        }

        /// <summary>
        /// ケーブルの情報が存在しているかチェックする
        /// </summary>
        private bool CheckCableValue(string cableCount, string cableSpec)
        {
            // True only when both strings are non-empty; whitespace-only values still count as
            // present.
            if (!string.IsNullOrEmpty(cableCount) && !string.IsNullOrEmpty(cableSpec))
            {
                return true;
            }
            else {
                return false;
            }

        }

        /// <summary>
        /// ケーブルラベルを変換する
        /// </summary>
        /// <param name="cableCount">使用本数</param>
        /// <param name="cableSize">ケーブルサイズ</param>
        /// <returns>変換したケーブルラベル</returns>
        private string ConvertCableSizeLabel(string cableCount, string cableSize)
        {
            // For example, size "60" and count "2" give "60mm²x2", the form CableSpecDict keys are
            // expected to take.
            if (!string.IsNullOrEmpty(cableCount) && !string.IsNullOrEmpty(cableSize))
            {
                return cableSize + "mm²x" + cableCount;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 配電方式パラメータからPhase情報を取得する
        /// </summary>
        public int? ExtractPhaseInfo(FamilyInstance fi)
        {
            string? text = RevitUtilities.GetStringParamType(fi, "配電方式");

            // ① null・空欄チェック
            if (string.IsNullOrWhiteSpace(text))
                return null;          // 呼び出し側で既定値を決める

            // ② “数字 + φ” を抜き出して返す
            var m = Regex.Match(text, @"(?<phase>\d+)φ");
            // For example, "1φ2W" yields 1; only the first digits-before-φ match is used, and text
            // without one gives null.
            if (m.Success && int.TryParse(m.Groups["phase"].Value, out int value))
                return value;

            return null;              // 想定外の文字列
        }

        public void ShowCableSizeValidationErrors(List<TrDefinition> trDefinitions)
        {
            // Reading the start parts first guarantees the build has run and _cableErrorList has
            // been filled.
            List<TerminalPartModel> startParts = GetStartTerminalPartsOnly(trDefinitions);

            List<string> startPartsElement = new List<string>();

            startPartsElement.AddRange(
                startParts.Where(p => p.ElementId != null)
                          .Select(p => p.ElementId.ToString()));

            // まず、すべての検証メッセージを収集（GetAllValidTerminalPartsが先に実行される必要がある）
            List<string> allValidationMessages = new List<string>();
            allValidationMessages.AddRange(
                startParts.SelectMany(p => p.ValidationMessages));

            // _cableErrorList を始端パーツのものに絞り込む
            if (_cableErrorList != null && _cableErrorList.Count > 0)
            {
                // Replaces the field with its start-part subset, so the narrowing persists for
                // later calls; ids are compared as strings.
                _cableErrorList = new List<ElementId>(_cableErrorList.Where
                                        (id => startPartsElement.Contains(id.ToString())));

            }

            if (_cableErrorList == null || _cableErrorList.Count == 0)
                return;

            string message = string.Join(
                "\n",
                _cableErrorList.Select(id => "ElementId:" + id.ToString()));

            TaskDialog dlg = new TaskDialog("端部パーツ構成エラー")
            {
                MainInstruction = "端部パーツのケーブル情報に問題があります。",
                MainContent = message,
                CommonButtons = TaskDialogCommonButtons.Ok
            };

            dlg.Show();

            // Throws after the dialog so the caller stops processing when a start part's cable
            // label has no spec.
            throw new InvalidOperationException($"以下の端部パーツはケーブル情報に問題があります。");
        }

        /// <summary>
        /// Replaces the whole busduct dictionary, then recomputes R and X of every cached part from
        /// the new entries; any part without a matching key throws.
        /// </summary>
        public void RefreshImpedanceFromDict(
        Dictionary<string, (double Resistance, double Reactance)> busductDict)
        {
            // 1) 引数で渡された最新辞書を反映させてしまう
            BusductSpecDict.Clear();
            foreach (var kv in busductDict)
                BusductSpecDict[kv.Key] = kv.Value;

            // 2) 既存のキャッシュ済み端部パーツに適用
            if (_cachedParts == null)
                return;

            foreach (var part in _cachedParts)
            {
                // 同じロジックでキーを再構築
                var key = $"{(int)part.Phase}{part.BusSpec}{part.BusSize}";

                if (busductDict.TryGetValue(key, out var spec))
                {
                    part.R = spec.Resistance;
                    part.X = spec.Reactance;
                }
                else
                {
                    throw new InvalidOperationException(
                        $"周波数変更後のバスダクト仕様辞書にキー '{key}' が存在しません。" +
                        $" ElementId: {part.ElementId}, 型式: {part.BusSpec}, サイズ: {part.BusSize}, 相: {(int)part.Phase}");
                }
            }
        }

        /// <summary>
        /// Swaps the Revit instance on each cached part whose id matches an old id in the map; ids
        /// not in the cache are ignored, and nothing happens before the first build.
        /// </summary>
        public void RefreshElementIds(
    Dictionary<ElementId, FamilyInstance> updatedMap)
        {
            if (_cachedParts == null)
                return;

            foreach (var kv in updatedMap)
            {
                ElementId oldId = kv.Key;
                FamilyInstance newFi = kv.Value;
                _cachedParts
                    .FirstOrDefault(p => p.ElementId == oldId)
                    ?.ReplaceElement(newFi);
            }
        }
    }
}
