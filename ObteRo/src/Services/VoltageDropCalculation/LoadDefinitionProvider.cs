/*
 * Reads panel-board (PB) family instances from the active Revit document and turns each one into a
 * LoadModel. Each model gets its floor, its matching start terminal part, a demand factor, a
 * branch breaker rating and a computed current, and the list is cached on this instance.
 * GetLoadDefinitions builds the cache on first use, and the validation messages and room-name
 * tallies are filled during that same build. So ShowLoadValidationErrors, ValidateRoomName and
 * ValidateDemandFactor only report something after it has run. SetLoadDefinitions merges edited
 * models into the cache by ElementId, and ReassignTerminalPartsToLoads relinks loads to start
 * parts through the PB–PJ mapping. RecalculateAllLoadCurrents then reapplies currents from each
 * load's current terminal part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;

namespace ObteRo.Services.VoltageDropCalculation
{

    /// <summary>
    /// PBファミリから電気負荷情報を取得し、LoadModelのリストに変換して提供するクラス。
    /// </summary>
    public class LoadDefinitionProvider : ILoadDefinitionProvider
    {
        private readonly IFloorService _floorService;
        private readonly ITrDefinitionProvider _trDefinitionProvider;
        private readonly ITerminalPartProvider _terminalPartProvider;
        private readonly IEpsDefinitionProvider _epsDefinitionProvider;
        private readonly IPbPjMappingService _pbPjMappingService;
        private readonly IPbTypeRatingsProvider _pbTypeRatingsProvider;
        /// <summary>
        /// Supplies DefaultDemandFactor, which replaces any missing, zero or out-of-range demand
        /// factor while models are built.
        /// </summary>
        private readonly VoltageDropSettings _settings;

        /// <summary>
        /// Stays null until a build finds at least one PB, so an empty document is re-queried on
        /// every GetLoadDefinitions call.
        /// </summary>
        private List<LoadModel>? _cachedLoads;
        /// <summary>
        /// System numbers having at least one PB whose room name fell back to DefaultName; filled
        /// only while ConvertToLoadModels runs and read by ValidateRoomName.
        /// </summary>
        private readonly HashSet<string> _systemsWithUnnamedLoads = new();
        /// <summary>
        /// For each system number, the distinct real room names seen on its PBs; more than one
        /// entry means the PBs of that system disagree.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _systemToValidRoomNames = new();

        /// <summary>
        /// 部屋名が取得できなかったLoadModelのための一時的なElementIdカウンタ。
        /// 負の値から始めて、衝突を避ける。
        /// </summary>
        private int _tempElementIdCounter = -1000;

        // PBファミリの部屋名が未設定だった場合のデフォルト値
        private const string DefaultName = "名称未設定";

        /// <summary>
        /// LoadDefinitionProvider のコンストラクタ。
        /// </summary>
        /// <param name="floorService">床データ取得サービス</param>
        /// <param name="trDefinitionProvider">TR 情報提供サービス</param>
        /// <param name="terminalPartProvider">接続口パーツ提供サービス</param>
        /// <param name="epsDefinitionProvider">EPS 情報提供サービス</param>
        /// <param name="pbPjMappingService">PB・PJ対応サービス</param>
        /// <param name="pbTypeRatingsProvider">PBと接続される分岐ブレーカの容量の情報提供サービス</param>
        /// <param name="settings">電圧降下計算設定</param>
        public LoadDefinitionProvider(
            IFloorService floorService,
            ITrDefinitionProvider trDefinitionProvider,
            ITerminalPartProvider terminalPartProvider,
            IEpsDefinitionProvider epsDefinitionProvider,
            IPbPjMappingService pbPjMappingService,
            IPbTypeRatingsProvider pbTypeRatingsProvider,
            VoltageDropSettings settings)
        {
            _floorService = floorService;
            _trDefinitionProvider = trDefinitionProvider;
            _terminalPartProvider = terminalPartProvider;
            _epsDefinitionProvider = epsDefinitionProvider;
            _pbPjMappingService = pbPjMappingService;
            _pbTypeRatingsProvider = pbTypeRatingsProvider;
            _settings = settings;
        }

        /// <summary>
        /// 電気負荷定義リストを取得する。
        /// キャッシュがある場合はそれを返し、なければRevitから取得して生成する。
        /// </summary>
        public List<LoadModel> GetLoadDefinitions()
        {
            // The cached list itself is returned, not a copy, so changes a caller makes to it are
            // seen by every later method here.
            if (_cachedLoads is not null)
            {
                return _cachedLoads;
            }

            var allLoadInstances = GetAllLoadInstancesFromRevit();
            if (!allLoadInstances.Any())
            {
                // The empty result is not stored, so _cachedLoads stays null.
                return new List<LoadModel>();
            }

            _cachedLoads = ConvertToLoadModels(allLoadInstances);
            return _cachedLoads;
        }

        /// <summary>
        /// Revit内から、電気負荷を表すPBファミリのElementを取得する。
        /// </summary>
        private List<FamilyInstance> GetAllLoadInstancesFromRevit()
        {
            // Only instances whose family name exactly equals one of these, compared
            // case-sensitively, are treated as loads.
            var targetFamilyNames = new HashSet<string> { "E-BD_PB", "SS-T_PB" };
            
            var elements = new List<FamilyInstance>();
            // Instances whose symbol or family is null fail the pattern match and are skipped.
            elements.AddRange(new FilteredElementCollector(RevitApi.Doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>()
                .Where(fi => fi.Symbol?.Family?.Name is string familyName && targetFamilyNames.Contains(familyName)));
            
            return elements;
        }

        /// <summary>
        /// PBファミリを電気負荷データに変換する。
        /// </summary>
        /// <param name="instances">PBファミリの集合</param>
        private List<LoadModel> ConvertToLoadModels(List<FamilyInstance> instances)
        {
            var loads = new List<LoadModel>();
            // Start terminal parts are fetched once and shared by every instance in the loop
            // below.
            var startParts = _terminalPartProvider.GetStartTerminalPartsOnly(_trDefinitionProvider.GetTrDefinitions());
            
            // 分岐ブレーカの有効な定格値の一覧（存在する値のみ）
            // 分岐容量（AF）のバリデートチェックに用いる
            List<double> validRatingValues = new();
            // NaN and non-positive ratings are dropped and duplicates removed. The later Contains
            // check uses exact double equality, so 100 matches a rating of 100.0 but 99.9 does
            // not.
            validRatingValues.AddRange(_pbTypeRatingsProvider.GetAllRatings().Where(v => !double.IsNaN(v) && v > 0).Distinct().OrderBy(v => v));
            // Sequential ids 0, 1, 2 … follow the collector's order, which is also the order of
            // the returned list.
            int tempId = 0;

            foreach (var instance in instances)
            {
                string rawLoadName = RevitUtilities.GetStringParam(instance, "盤名称");
                // A blank or whitespace-only name becomes DefaultName.
                string loadName = string.IsNullOrWhiteSpace(rawLoadName) ? DefaultName : rawLoadName;

                double? rawCapacity = RevitUtilities.GetNumericParam(instance, "接続先負荷容量");
                // A missing capacity becomes NaN rather than 0, so it is not mistaken for a real
                // zero load.
                double capacity = rawCapacity.GetValueOrDefault(double.NaN);

                var loadUnitType = RevitUtilities.GetLoadUnitType(instance, "kVA");

                // PBコネクタの標高を取得し最も近い床を探す
                double pb_connectorElevation = GetPbConnectorElevation(instance);
                // Rounding to three decimals with halves away from zero keeps the floor lookup
                // stable; a NaN from a missing connector stays NaN.
                pb_connectorElevation = Math.Round(pb_connectorElevation, 3, MidpointRounding.AwayFromZero);
                FloorModel? floorModel = _floorService.FindNearestFloorBelow(pb_connectorElevation);

                // 「所属するEpsの接続口パーツ」を設定
                var systemNumber = RevitUtilities.GetStringParam(instance, "系統No");
                string rawRoomName = RevitUtilities.GetStringParam(instance, "部屋名");
                string roomName = string.IsNullOrWhiteSpace(rawRoomName) ? DefaultName : rawRoomName;
                // Matching compares the PB's system number with each part's by string equality.
                var matchingStart = startParts
                    .Where(p => p.SystemNumber == systemNumber)
                    .FirstOrDefault(p => p.IsStart); // ソケット型の場合、同じ系統番号の始端が複数存在するので、rvtファイル中で最初に引っかかった方を採用 
                if (matchingStart != null)
                {
                    // An EPS is attached only while the part has none, so the first PB processed
                    // for a system decides its EPS room name, and later PBs do not replace it.
                    if (matchingStart?.Eps == null)
                    {
                        matchingStart?.SetEpsModel(_epsDefinitionProvider.CreateEpsModel(roomName));
                    }
                }

                // PBs without a system number join neither room-name tally, so ValidateRoomName
                // never reports them.
                if (!string.IsNullOrWhiteSpace(systemNumber))
                {
                    if (roomName == DefaultName)
                    {
                        // Unnamed PBs go only into this set, so DefaultName is never counted as a
                        // differing room name in _systemToValidRoomNames.
                        _systemsWithUnnamedLoads.Add(systemNumber!);
                    }
                    else
                    {
                        if (!_systemToValidRoomNames.ContainsKey(systemNumber))
                            _systemToValidRoomNames[systemNumber] = new();

                        _systemToValidRoomNames[systemNumber].Add(roomName);
                    }
                }

                // 需要率
                double? rawDemandFactor = RevitUtilities.GetNumericParam(instance, "需要率");
                // A missing value becomes NaN. Together with the check below, 0, NaN or anything
                // IsValidDemandFactor rejects switches to the settings default, and any other
                // value is kept as read.
                double demandFactor = rawDemandFactor.GetValueOrDefault(double.NaN);

                // 需要率の有効性チェック（0 は未設定扱い、範囲外と合わせて警告対象にする）
                bool isDemandFactorInvalid =
                    !LoadModel.IsValidDemandFactor(demandFactor) || demandFactor == 0;

                // iniファイルのデフォルト値を適用した上でモデルを生成
                double resolvedDemandFactor = isDemandFactorInvalid
                    ? _settings.DefaultDemandFactor
                    : demandFactor;

                // 分岐ブレーカ容量
                // マスタ定格に存在する値かを調べる（無い場合は警告＆空白に変換）
                double? rawBranchCapacity = RevitUtilities.GetDoubleParamType(instance, "AF");
                double branchCapacityAf = rawBranchCapacity.GetValueOrDefault(double.NaN);

                // The AF value has three outcomes: NaN or non-positive passes through unchanged, a
                // positive listed rating is kept, and a positive unlisted one such as 75 (when 75
                // is absent from the ratings) is shown as NaN and reported below.
                bool exists = !double.IsNaN(branchCapacityAf) && branchCapacityAf > 0 && validRatingValues.Contains(branchCapacityAf);

                // 無い値なら表示は空白にしつつ、警告文のmodel.PbCapacityAfValidationMessagesにデータを詰める
                double afValue = (!double.IsNaN(branchCapacityAf) && branchCapacityAf > 0 && !exists)
                    ? double.NaN
                    : branchCapacityAf;

                // When no floor below is found, a floor with an empty name at the connector
                // elevation stands in. The cable length starts as NaN.
                var load = new LoadModel(tempId++, instance.Id, floorModel ?? new FloorModel{ FloorName = "", Elevation = pb_connectorElevation}, loadName, capacity, pb_connectorElevation, double.NaN, resolvedDemandFactor, matchingStart, LoadModel.ConvertToCapacityType(loadUnitType), afValue);

                if (isDemandFactorInvalid)
                {
                    // The message records the raw value, while the model was already built with
                    // the default, so calculation continues.
                    load.DemandFactorValidationMessages.Add($"ElementId: {instance.Id}" + $"需要率: {(double.IsNaN(demandFactor) ? "未設定" : demandFactor.ToString("F0"))}）");
                }

                // Same condition that produced NaN for afValue; the message keeps the original
                // number so the user can find it.
                if (!double.IsNaN(branchCapacityAf) && branchCapacityAf > 0 && !exists)
                {
                    load.PbCapacityAfValidationMessages.Add($"{loadName}" + $"（ElementId: {instance.Id}）" + $" の分岐容量（AF）" + $" {branchCapacityAf} はマスタ定格に存在しません。表示値は空白にします。");
                }

                // Loads without a matched start part or TR definition get no current here;
                // ReassignTerminalPartsToLoads followed by RecalculateAllLoadCurrents can supply
                // it later.
                if (matchingStart?.TrDefinition != null)
                {
                    var voltage = matchingStart.TrDefinition.Voltage;
                    var phase = matchingStart.Phase;
                    var powerFactor = matchingStart.PowerFactor;

                    // 接続口パーツのTR定義から電流値を算出する
                    load.CalculateLoadCurrent(voltage, phase, powerFactor);
                }

                loads.Add(load);
            }

            return loads;
        }

        /// <summary>
        /// PBファミリの負荷容量パラメータに不正（リストに無い数値）があった場合、
        /// 該当するLoadModelのコレクションからメッセージを取得しポップアップで表示する。
        /// </summary>
        public void ShowLoadValidationErrors()
        {
            // Merges CapacityValidationMessages, which this class never adds to, with the AF
            // messages from the build; a null cache shows nothing.
            var errorMessages = _cachedLoads?.SelectMany(load => load.CapacityValidationMessages.Concat(load.PbCapacityAfValidationMessages)).ToList();
            if (errorMessages is not null && errorMessages.Count > 0)
            {
                var fullMessage = string.Join("\n", errorMessages);

                var dlg = new Autodesk.Revit.UI.TaskDialog("PBパラメータの警告")
                {
                    MainInstruction = "以下のPBについて、パラメータの値が不正です。",
                    MainContent = fullMessage,
                    CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Ok
                };
                dlg.Show();
            }
        }

        /// <summary>
        /// 部屋名の有効性をチェックする（制約：どのPBファミリも、「部屋名」が未入力であってはいけない）
        /// </summary>
        public void ValidateRoomName()
        {
            // 1. 部屋名が未入力（DefaultName）だったら警告
            if (_systemsWithUnnamedLoads.Count > 0)
            {
                // Unnamed PBs are checked first and throw, so the inconsistency check below runs
                // only when no system has an unnamed PB.
                string message = "以下の系統において、部屋名が未設定のPBが存在します：\n";
                message += string.Join("\n", _systemsWithUnnamedLoads.Select(s => $"・系統 {s}"));

                var dlg = new Autodesk.Revit.UI.TaskDialog("部屋名パラメータエラー")
                {
                    MainInstruction = "PBファミリの部屋名に問題があります。",
                    MainContent = message,
                    CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Ok
                };
                dlg.Show();
                // The exception is thrown after the dialog closes, so callers must catch it to
                // stop the calculation.
                throw new InvalidOperationException("PBの部屋名に未設定があります。");
            }

            // 2. 同じ系統内で異なる部屋名が複数ある場合は警告
            var systemsWithInconsistentNames = _systemToValidRoomNames
                .Where(kv => kv.Value.Count > 1)
                .Select(kv => kv.Key)
                .ToList();

            // Every system has at most one distinct room name, so the names are consistent.
            if (systemsWithInconsistentNames.Count == 0)
            {
                return;
            }

            {
                string message = "以下の系統において、PBごとに異なる部屋名が設定されています：\n";
                message += string.Join("\n", systemsWithInconsistentNames.Select(s => $"・系統 {s}"));

                var dlg = new Autodesk.Revit.UI.TaskDialog("部屋名パラメータエラー")
                {
                    MainInstruction = "PBファミリの部屋名に問題があります。",
                    MainContent = message,
                    CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Ok
                };
                dlg.Show();
                // Callers receive a different message here than for unnamed PBs, which tells the
                // two failures apart.
                throw new InvalidOperationException("PBの部屋名にエラーがあります。");
            }
        }

        /// <summary>
        /// 需要率の有効性チェックを行い、不正なPBがあればポップアップで一括通知する。
        /// 不正なPBは、iniファイルのデフォルト値（VoltageDropSettings.DefaultDemandFactor）で
        /// 計算を行う。
        /// </summary>
        public void ValidateDemandFactor()
        {
            // Only demand-factor messages are gathered; a null cache or no messages returns
            // without a dialog.
            var errorMessages = _cachedLoads?
                .SelectMany(load => load.DemandFactorValidationMessages)
                .ToList();

            if (errorMessages is null || errorMessages.Count == 0)
            {
                return;
            }

            // The substitution already happened at build time; this dialog only reports it.
            string message = $"以下のPBは需要率が不正（0 または 0〜100 の範囲外）です。\n" +
                             $"iniファイルのデフォルト値（{_settings.DefaultDemandFactor}）を使用します。\n\n" +
                             string.Join("\n", errorMessages);

            var dlg = new Autodesk.Revit.UI.TaskDialog("需要率パラメータの警告")
            {
                MainInstruction = "PBの需要率に問題があります。",
                MainContent = message,
                CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Ok
            };
            dlg.Show();
        }

        /// <summary>
        /// PBファミリと、それに電気的につながっている系統の始端ファミリとを再対応させる
        /// </summary>
        public void ReassignTerminalPartsToLoads()
        {
            var trDefinitions = _trDefinitionProvider.GetTrDefinitions();
            // Start parts are fetched again here instead of reusing the ones from the build.
            var startParts = _terminalPartProvider.GetStartTerminalPartsOnly(trDefinitions);

            // Builds the cache first if it does not exist yet.
            foreach (var load in GetLoadDefinitions())
            {
                // A PB with no mapped system loses its terminal part instead of keeping the one
                // from the build.
                var systemId = _pbPjMappingService.GetSystemIdByPb(load.ElementId);
                if (systemId == null)
                {
                    load.SetTerminalPart(null);
                    continue;
                }

                // A system id that matches no start part also clears the terminal part. Currents
                // are not recomputed here, so RecalculateAllLoadCurrents must follow.
                var terminal = startParts.FirstOrDefault(p => p.ElementId == systemId);
                load.SetTerminalPart(terminal);
            }
        }

        /// <summary>
        /// 一時的なElementIdを生成する。
        /// </summary>
        private ElementId GenerateTemporaryElementId()
        {
            // Post-decrement hands out -1000, then -1001, -1002 … on successive calls within this
            // instance.
            return new ElementId((long)_tempElementIdCounter--);
        }

        /// <summary>
        /// 空のLoadModelを生成する。
        /// </summary>
        public LoadModel CreateEmptyLoadModel()
        {
            // Placeholder row with id -1, capacity 100 VA, demand factor 100 and no terminal part,
            // so it gets no current until it is linked.
            var emptyLoad = new LoadModel(
                id: -1,
                elementId: GenerateTemporaryElementId(),
                floorModel: new FloorModel { FloorName = string.Empty, Elevation = 0.0 },
                loadName: string.Empty,
                capacity: 100.0,
                connectorElevation: 0.0,
                length: double.NaN,
                demandFactor: 100.0,
                terminalPartModel: null,
                capacityType: LoadModel.PowerCapacityType.VoltAmpare,
                pbCapacityAf: double.NaN
            );
            return emptyLoad;
        }

        /// <summary>
        /// 負荷定義リストを更新する。
        /// </summary>
        /// <param name="newLoads">更新後の負荷定義リスト</param>
        public void SetLoadDefinitions(List<LoadModel> newLoads)
        {
            if (_cachedLoads is null)
            {
                // The first call adopts the given list itself, with no merging.
                _cachedLoads = newLoads;
                return;
            }

            // newLoads must not hold two models with the same ElementId, for example two rows with
            // InvalidElementId, or ToDictionary throws.
            var updatedDict = newLoads.ToDictionary(l => l.ElementId);

            // Cached loads whose ElementId is absent from newLoads are removed.
            _cachedLoads = _cachedLoads
                .Where(l => updatedDict.ContainsKey(l.ElementId))
                .ToList();

            // 編集可能なプロパティだけ更新
            foreach (var existing in _cachedLoads)
            {
                // Only floor, name, capacity, power capacity and demand factor are copied, so the
                // terminal part, current and AF value of the cached object survive. Example: cache
                // {A, B} with input {B′, C} drops A, updates B from B′ and appends C.
                var updated = updatedDict[existing.ElementId];
                existing.UpdateEditableProperties(
                    floor: updated.Floor,
                    loadName: updated.LoadName,
                    capacity: updated.Capacity,
                    powerCapacity: updated.PowerCapacity,
                    demandFactor: updated.DemandFactor
                );
            }

            // 追加された LoadModel を差分登録
            var addedLoads = newLoads
                .Where(l => l.ElementId == ElementId.InvalidElementId ||
                            !_cachedLoads.Any(cached => cached.ElementId == l.ElementId))
                .ToList();

            // Rows with InvalidElementId, or with ids not in the cache, are appended as the same
            // objects the caller passed in.
            _cachedLoads.AddRange(addedLoads);
        }

        /// <summary>
        /// PBファミリに付随する単線図コネクタの標高を取得する。
        /// </summary>
        private double GetPbConnectorElevation(FamilyInstance pbInstance)
        {
            // Missing MEP model or connector manager gives null here.
            var mepConnectors = pbInstance.MEPModel?.ConnectorManager?.Connectors;
            // Returns NaN when there are no connectors or none has the description "PB"; otherwise
            // it returns the Z of the first such connector.
            return mepConnectors is null
                ? double.NaN
                : (mepConnectors.Cast<Connector>()
                    .FirstOrDefault(c => c.Description == "PB")?
                    .Origin.Z ?? double.NaN);
        }

        /// <summary>
        /// キャッシュ済み負荷定義リストの電流値を再計算する。
        /// </summary>
        public void RecalculateAllLoadCurrents()
        {
            // Does nothing before the cache exists.
            if (_cachedLoads == null)
            {
                return;
            }

            foreach (var load in _cachedLoads)
            {
                // Loads lacking a terminal part or TR definition keep whatever current they had
                // before.
                if (load.TerminalPart?.TrDefinition != null)
                {
                    load.CalculateLoadCurrent(
                        load.TerminalPart.TrDefinition.Voltage,
                        load.TerminalPart.Phase,
                        load.TerminalPart.PowerFactor
                    );
                }
            }
        }
    }
}
