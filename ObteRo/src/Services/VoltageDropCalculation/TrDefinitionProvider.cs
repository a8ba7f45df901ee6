/*
 * Finds electrical-equipment family instances in the active Revit document whose family name
 * equals one fixed string. It turns each one into a TrDefinition holding a name, id, floor,
 * elevation, input voltage and location, and caches that list for the provider's lifetime.
 * BuildTrGroups and GetAllSystemElementIds match terminal parts to those definitions where the
 * part's group name equals the TR name. ShowTrValidationErrors reports unnamed and duplicate names
 * as errors, which show a dialog and then throw, and reports per-definition validation messages as
 * warnings. Every public method goes through GetTrDefinitions, so the first non-empty load fixes
 * the definitions used from then on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class TrDefinitionProvider : ITrDefinitionProvider
    {
        /// <summary>
        /// Maps a TR name to a GUID string so that every instance sharing a name gets the same
        /// TrId.
        /// </summary>
        private readonly Dictionary<string, string> _trKeyToId;
        private List<TrDefinition> _cachedDefinitions;
        private readonly FloorService _floorService;

        /// <summary>
        /// Substituted when the name parameter is blank; ShowTrValidationErrors finds unnamed TRs
        /// by comparing with this value, so a TR whose name really is this text is reported too.
        /// </summary>
        private const string DefaultTrName = "名称未設定";

        public TrDefinitionProvider(FloorService floorService)
        {
            _trKeyToId = new Dictionary<string, string>();
            _floorService = floorService;
        }

        public List<TrDefinition> GetTrDefinitions()
        {
            // The cached list itself is returned, so all callers share one instance and model
            // changes after the first load are not picked up.
            if (_cachedDefinitions != null)
            {
                return _cachedDefinitions;
            }

            var allTrs = GetAllTrInstancesFromRevit();
            if (allTrs.Count == 0)
            {

                // An empty result is not cached, so the next call queries the document again.
                return new List<TrDefinition>();
            }

            _cachedDefinitions = ConvertToTrDefinitions(allTrs);
            return _cachedDefinitions;
        }

        private List<FamilyInstance> GetAllTrInstancesFromRevit()
        {
            var collector = new FilteredElementCollector(RevitApi.Doc)
                .WhereElementIsNotElementType()
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .OfType<FamilyInstance>()
                .Where(fi =>
                {
                    var symbol = fi.Symbol;
                    // A missing symbol or family excludes the instance instead of throwing.
                    if (symbol == null) return false;
                    var family = symbol.Family;
                    if (family == null) return false;

                    return family.Name == "30300_受変電設備_前後面保守形_変圧器盤";
                });

            var allTrs = new List<FamilyInstance>();
            allTrs.AddRange(collector);
            return allTrs;
        }

        private List<TrDefinition> ConvertToTrDefinitions(List<FamilyInstance> allTrs)
        {
            var result = new List<TrDefinition>();

            for (int idx = 0; idx < allTrs.Count; idx++)
            {
                var fi = allTrs[idx];
                string trName = RevitUtilities.GetStringParam(fi, "名称");
                string validName = string.IsNullOrWhiteSpace(trName) ? DefaultTrName : trName;

                // 階情報を取得
                double zElevation = RevitUtilities.GetZCoordinate(fi);
                // Instances without a point location fall back to plan origin at the element's own
                // Z elevation.
                XYZ location = (fi.Location as LocationPoint)?.Point ?? new XYZ(0, 0, zElevation);

                // TR名称をキーに、ユニークなIDを付与
                string trKey = validName ?? "";
                // The floor is the nearest one below the element's Z; an empty string is used when
                // none is found.
                string floorName = _floorService.FindNearestFloorBelow(zElevation)?.FloorName ?? "";
                // A missing voltage becomes NaN, so this nullable value never holds null here.
                double? inputVoltage = RevitUtilities.GetNumericParam(fi, "定格入力電圧", UnitTypeId.Volts) ?? double.NaN;

                // Example: two instances both named "A" share one GUID, so their TrId values
                // match; ShowTrValidationErrors later reports them as duplicates.
                if (!_trKeyToId.ContainsKey(trKey))
                {
                    _trKeyToId[trKey] = Guid.NewGuid().ToString();
                }
                string trId = _trKeyToId[trKey];

                ElementId trElementId = fi.Id;
                result.Add(new TrDefinition(trElementId, trId, validName, floorName, zElevation, inputVoltage, location));
            }

            return result;
        }

    

        public List<ParentColumnGroup> BuildTrGroups(List<TerminalPartModel> allParts)
        {
            // Requires unique TR names: ToDictionary throws ArgumentException on a repeated key,
            // including two unnamed TRs that both received the placeholder name.
            var trDefDict = GetTrDefinitions().ToDictionary(tr => tr.TrName, tr => tr);
            var retList = new List<ParentColumnGroup>();

            retList.AddRange(trDefDict.Select(kvp =>
            {
                string trName = kvp.Value.TrName;
                string trId = kvp.Value.TrId;

                var ids = new List<ElementId>();
                // Collects only start parts whose GroupName equals the TR name, with repeated
                // element ids removed; a TR with no matching parts yields a group with an empty id
                // list.
                ids.AddRange(allParts
                    .Where(p => p.GroupName == kvp.Value.TrName && p.IsStart)
                    .Select(p => p.ElementId)
                    .Distinct());
                return new ParentColumnGroup(trName, trId, ids);
            }));
            return retList;
        }

        public List<ElementId> GetAllSystemElementIds(List<TerminalPartModel> allParts)
        {
            var trNames = new HashSet<string>();

            // The HashSet folds repeated names, so duplicate TR names do not cause an exception
            // here as they do in BuildTrGroups.
            foreach (var trName in GetTrDefinitions().Select(tr => tr.TrName))
            {
                trNames.Add(trName);
            }
            var ret = new List<ElementId>();
            // Unlike BuildTrGroups, this takes every part in a matching group, not only start
            // parts; parts with no group name are excluded.
            ret.AddRange(allParts
                .Where(p => p.GroupName != null && trNames.Contains(p.GroupName))
                .Select(p => p.ElementId).Distinct()
                );
            return ret;
        }

        public void ShowTrValidationErrors()
        {
            var trDefinitions = GetTrDefinitions();

            var errData = new List<string>();
            var warnData = new List<string>();

            // 1. 名称が未設定のTRを検出
            var unnamed = trDefinitions.Where(def => def.TrName == DefaultTrName).ToList();

            if (unnamed.Count > 0)
            {
                errData.Add("以下のTRについて、名称が未設定です：");
                // Unnamed TRs are identified by floor and element id, since they have no name to
                // show.
                errData.AddRange(unnamed.Select(def => (string)$"・{def.FloorName}（ElementId: {def.ElementId}）"));
                errData.Add("");
            }

            // 2. 同名（重複）チェック
            var duplicates = trDefinitions.GroupBy(def => def.TrName).Where(g => g.Count() > 1).ToList();
            if (duplicates.Count > 0)
            {
                errData.Add("以下のTR名称が重複しています");
                foreach (var group in duplicates)
                {
                    string name = group.Key;
                    var conflicts = group.Select(d => (string)$"{d.FloorName}（ElementId: {d.ElementId}）");
                    errData.Add("・" + name + "：" + string.Join(", ", conflicts));
                }
                errData.Add("");
            }
            List<string> warnings = [];
            // Warnings are gathered from each definition's ValidationMessages, whose content
            // TrDefinition supplies.
            warnings.AddRange(trDefinitions.SelectMany(def => def.ValidationMessages));
            if (warnings.Count > 0)
            {
                warnData.Add("以下のTRについて、パラメータが未設定です");
                warnData.AddRange(warnings);
            }

            // エラー・警告のダイアログ出力
            if (errData.Count > 0)
            {
                // Errors take precedence and warnings are then not shown; Show is modal, so the
                // exception is raised after the user closes the dialog and stops the caller's
                // processing.
                string fullMessage = string.Join("\n", errData);
                TaskDialog dialog = new TaskDialog("TRパラメータエラー")
                {
                    MainInstruction = "TRのパラメータに問題があります。",
                    MainContent = fullMessage,
                    CommonButtons = TaskDialogCommonButtons.Ok
                };
                dialog.Show();
                throw new InvalidOperationException("TR名称にエラーがあります。");
            }
            else if (warnData.Count > 0)
            {
                string fullMessage = string.Join("\n", warnData);
                TaskDialog dialog = new TaskDialog("TRパラメータの警告")
                {
                    MainInstruction = "以下のTRについて、パラメータが未設定です。",
                    MainContent = fullMessage,
                    CommonButtons = TaskDialogCommonButtons.Ok
                };
                // Warnings only inform: the method returns normally after the dialog closes.
                dialog.Show();
            }
        }
    }
}
