/*
 * Computes BUS lengths from the FD values of traversed components. ComputeHorizontalBusLength
 * walks one start terminal's route and sums FD until a segment first crosses a floor elevation,
 * counting only the part of that segment up to the crossing. In the other path,
 * BuildSystemComponentMap groups components by system number. CalculateAllSystemRouteLengths then
 * resets every load to NaN and, for each system, gives each PB load the running FD total at the PJ
 * mapped to it. That total starts from a distance offset for E-BD_FEJS/E-BD_FEJD start families.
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
    /// BUS長計算サービス
    /// ルート上の全コンポーネントのFDを合算して水平BUS長を算出する
    /// </summary>
    public class RouteLengthCalculatorService : IRouteLengthCalculatorService
    {
        private readonly IComponentTraverseService _componentTraverseService;
        private readonly IPbPjMappingService _pbPjMappingService;
        private readonly ITrDefinitionProvider _trDefinitionProvider;
        private readonly ITerminalPartProvider _terminalPartProvider;
        private const string UnassignedSystemName = "名称未設定";
        /// <summary>
        /// Start terminals of these families get the TR-definition distance as an initial offset in
        /// AssignRouteLengthsToLoads.
        /// </summary>
        private static readonly HashSet<string> AddDistanceFamilyNames = new HashSet<string>
        {
            "E-BD_FEJS",
            "E-BD_FEJD"
        };

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="traverseService">コンポーネントトラバースサービス</param>
        /// <param name="pbPjMappingService">PB-PJマッピングサービス</param>
        public RouteLengthCalculatorService(
            IComponentTraverseService traverseService,
            IPbPjMappingService pbPjMappingService,
            ITrDefinitionProvider trDefinitionProvider,
            ITerminalPartProvider terminalPartProvider)
        {
            _componentTraverseService = traverseService;
            _pbPjMappingService = pbPjMappingService;
            _trDefinitionProvider = trDefinitionProvider;
            _terminalPartProvider = terminalPartProvider;
        }

        /// <summary>
        /// BUS長を計算する（最初にフロアを横断した地点まで）
        /// </summary>
        /// <param name="startTerminal">起点端子パーツ</param>
        /// <param name="allFloors">全フロア一覧（Elevation 昇順）</param>
        /// <returns>水平ルート長さ</returns>
        public double ComputeHorizontalBusLength(TerminalPartModel startTerminal, List<FloorModel> allFloors)
        {
            // ① ケーブル起点の場合は startTerminal.RouteLength を初期値とする
            double totalLength = (startTerminal.IsCable && !double.IsNaN(startTerminal.RouteLength))
                ? startTerminal.RouteLength
                : 0.0;

            // ② 起点から接続コンポーネントをトラバース
            List<ComponentModel> components;
            // A traversal failure returns NaN rather than a partial length, so callers can tell a
            // failed route from a zero-length one.
            try { components = _componentTraverseService.GetAllConnectedComponents(startTerminal); }
            catch (Exception) { return double.NaN; }

            for (int i = 0; i < components.Count; i++)
            {
                var comp = components[i];
                double z1, z2;

                // The first component's vertical extent runs from the terminal's location to its
                // primary connector; later components use their own primary and secondary
                // connector Z values.
                if (i == 0)
                {
                    // 起点 Terminal の Z を使用
                    if (startTerminal.Location == null || startTerminal.PrimaryConnector == null)
                    {
                        // Without those positions the first component cannot be tested for a
                        // crossing, so its full FD is added.
                        totalLength += comp.FD;
                        continue;
                    }
                    z1 = startTerminal.Location.Z;
                    z2 = startTerminal.PrimaryConnector.Origin.Z;
                }
                else
                {
                    z1 = comp.PrimaryConnector!.Origin.Z;
                    // A component with no secondary connector has no vertical span to test and is
                    // counted in full.
                    if (comp.SecondaryConnector == null) { totalLength += comp.FD; continue; }
                    z2 = comp.SecondaryConnector.Origin.Z;
                }

                var crossing = FindFirstFloorCrossing(z1, z2, allFloors); // ③ フロア交差判定
                if (crossing != null)
                {
                    double dz = Math.Abs(z2 - z1);
                    // Example: z1 = 0, z2 = 10 and a crossing at 3 give fraction 0.3, so an FD of
                    // 20 adds 6. A span under 1e-9 uses fraction 0, though FindFirstFloorCrossing
                    // already returns null for such spans.
                    double fraction = dz > 1e-9 ? Math.Abs(crossing.Value - z1) / dz : 0.0;
                    totalLength += comp.FD * fraction;
                    // Stopping here makes the result the length up to the first floor crossing;
                    // components past it are never added.
                    break;
                }
                totalLength += comp.FD;
            }

            return totalLength;
        }

        /// <summary>
        /// 線分 [z1, z2] が最初に横断するフロアの Elevation を返す（交差なければ null）
        /// 複数交差がある場合は z1 側から最初の交差を返す
        /// </summary>
        private static double? FindFirstFloorCrossing(double z1, double z2, List<FloorModel> allFloors)
        {
            const double EPS = 1e-9;
            // A flat segment crosses no floor, which also keeps the caller's division away from a
            // zero span.
            if (Math.Abs(z2 - z1) < EPS) return null;

            if (z1 < z2)
            {
                // 上昇方向: z1 から昇順で最初に超えるフロアを探す
                var floor = allFloors.FirstOrDefault(f => f.Elevation > z1 && f.Elevation <= z2 + EPS);
                // With allFloors ascending, the first match is the lowest floor above z1: z1 = 0,
                // z2 = 10 and floors 3 and 6 give 3. A floor exactly at z1 is excluded, while one
                // at z2 (within EPS) counts.
                return floor?.Elevation;
            }
            else
            {
                // 下降方向: z1 から降順で最初に下回るフロアを探す
                var floor = allFloors.LastOrDefault(f => f.Elevation >= z2 - EPS && f.Elevation < z1);
                // LastOrDefault on the ascending list finds the highest floor below z1: z1 = 10,
                // z2 = 0 and floors 3 and 6 give 6.
                return floor?.Elevation;
            }
        }

        /// <summary>
        /// 起点 Terminal ごとにコンポーネントを収集し、
        /// 系統番号ごとにまとめた辞書を構築する
        /// </summary>
        /// <param name="terminals">起点 Terminal のリスト</param>
        /// <returns>系統キー → 収集済み ComponentModel のリスト</returns>
        public Dictionary<string, List<ComponentModel>> BuildSystemComponentMap(
            List<TerminalPartModel> terminals)
        {
            var systemMap = new Dictionary<string, List<ComponentModel>>();

            foreach (var terminal in terminals)
            {
                // Terminals with no system number share the UnassignedSystemName key, and
                // terminals with the same number append to one list, so a component reached from
                // two terminals appears twice.
                string key = terminal.SystemNumber ?? UnassignedSystemName;

                if (!systemMap.ContainsKey(key))
                    systemMap[key] = new List<ComponentModel>();

                // Unlike ComputeHorizontalBusLength, this method does not catch traversal
                // exceptions, so they propagate to the caller.
                var components = _componentTraverseService.GetAllConnectedComponents(terminal);
                systemMap[key].AddRange(components);
            }

            return systemMap;
        }

        /// <summary>
        /// 系統別コンポーネントから BUS長を系統単位で算出し、負荷モデルに設定する
        /// （未算出の負荷は NaN のまま）
        /// </summary>
        /// <param name="systemComponentsMap">系統別コンポーネントマップ</param>
        /// <param name="allLoads">全負荷モデル</param>
        public void CalculateAllSystemRouteLengths(
            Dictionary<string, List<ComponentModel>> systemComponentsMap,
            List<LoadModel> allLoads)
        {
            // Resetting first means a load not matched by any system, or in a system without a
            // start terminal, ends up NaN instead of keeping an earlier length.
            foreach (var load in allLoads)
                load.SetLength(double.NaN);

            foreach (var (systemName, components) in systemComponentsMap)
            {
                var systemLoads = new List<LoadModel>();
                systemLoads.AddRange(allLoads.Where(load => load.TerminalPart?.SystemNumber == systemName));
                // The start terminals are fetched again for each system, and the first with the
                // same SystemNumber is used; if there is none, AssignRouteLengthsToLoads returns
                // without assigning.
                var systemTerminal = _terminalPartProvider.GetStartTerminalPartsOnly(_trDefinitionProvider.GetTrDefinitions()).FirstOrDefault(p => p.SystemNumber == systemName);
                AssignRouteLengthsToLoads(components, systemLoads, systemTerminal);
            }
        }

        /// <summary>
        /// 累積 BUS長を PJ に対応する PB の負荷モデルに割り当てる。
        /// E-BD_FEJS/E-BD_FEJD の起点は TR 定義位置からの距離を初期値として加算する。
        /// </summary>
        private void AssignRouteLengthsToLoads(List<ComponentModel> components, List<LoadModel> loads, TerminalPartModel? startTerminal)
        {
            if (components.Count == 0 || startTerminal == null) return;

            double accumulated = 0;

            var xyzLoc = startTerminal.Location;
            var xyzDef = startTerminal.TrDefinition?.Location;
            var familyName = startTerminal.FamilyInstance?.Symbol?.Family?.Name;
            // For E-BD_FEJS/E-BD_FEJD starts, the initial offset is the per-axis distance sum from
            // the TR definition location, in metres. The offset is also stored on the terminal.
            if (familyName != null && AddDistanceFamilyNames.Contains(familyName) && xyzLoc != null && xyzDef != null)
            {
                // Example: location (10, 5, 2) and definition (7, 1, 2) give 3 + 4 + 0 = 7 feet,
                // multiplied by FeetToMeter.
                accumulated = (Math.Abs(xyzLoc.X - xyzDef.X)
                            + Math.Abs(xyzLoc.Y - xyzDef.Y)
                            + Math.Abs(xyzLoc.Z - xyzDef.Z)) * RevitUnitConstants.FeetToMeter;
                startTerminal.SetLength(accumulated);
            }

            // ToDictionary throws if two loads share an ElementId; loads with a null ElementId are
            // left out and never receive a length.
            var pbLoads = loads.Where(l => l.ElementId != null).ToDictionary(l => l.ElementId);

            foreach (var comp in components)
            {
                // FD is added before the PJ check, so the length given to a PB includes its PJ's
                // own FD.
                accumulated += comp.FD;

                if (comp.IsPJ && comp.Element is FamilyInstance pjInstance)
                {
                    ElementId pjId = pjInstance.Id;
                    ElementId? pbId = _pbPjMappingService.GetPb(pjId);
                    // A PJ with no mapped PB, or whose PB has no load in this system, leaves the
                    // total running without assigning anything.
                    if (pbId != null && pbLoads.TryGetValue(pbId, out var load))
                        load.SetLength(accumulated);
                }
            }
        }

    }
}
