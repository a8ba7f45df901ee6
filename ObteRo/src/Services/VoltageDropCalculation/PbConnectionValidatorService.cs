/*
 * Checks whether a load's PB can be attached to a chosen system and, if it can, records the new
 * PB-to-PJ and PB-to-system links in the shared mapping service. ValidatePbAssignment finds the
 * system's start terminal part by ElementId and blocks 600/630 AF PBs on an E-BD to SS-T move. It
 * then walks every component connected to that part, builds PJ models from them and picks the
 * first PJ at the load's floor elevation that the mapping service shows as free.
 * TryApplyPbConnection removes the PB's current mappings before validating, then either restores
 * them and shows a warning, or writes the new ones.
 */
using Autodesk.Revit.DB;
using System.Linq;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;

namespace ObteRo.Services.VoltageDropCalculation
{
    /// <summary>
    /// PB接続検証サービス
    /// 正しい系統からトレースして対象PJを特定
    /// </summary>
    public class PbConnectionValidatorService : IPbConnectionValidator
    {
        private readonly IComponentTraverseService _componentTraverseService;
        private readonly IPluginJoinerProvider _pluginJoinerProvider;
        private readonly IPbPjMappingService _pbPjMappingService;
        private readonly ITrDefinitionProvider _trDefinitionProvider;
        private readonly ITerminalPartProvider _terminalPartProvider;

        public PbConnectionValidatorService(
            IComponentTraverseService componentTraverseService,
            IPluginJoinerProvider pluginJoinerProvider,
            IPbPjMappingService pbPjMappingService,
            ITrDefinitionProvider trDefinitionProvider,
            ITerminalPartProvider terminalPartProvider)
        {
            _componentTraverseService = componentTraverseService;
            _pluginJoinerProvider = pluginJoinerProvider;
            _pbPjMappingService = pbPjMappingService;
            _trDefinitionProvider = trDefinitionProvider;
            _terminalPartProvider = terminalPartProvider;
        }

        /// <summary>
        /// SystemIdからBusSpecを正引きで取得
        /// </summary>
        public string? GetSystemBusSpec(ElementId systemId)
        {
            // Start parts are rebuilt from the TR definitions on every call; null comes back when
            // no part has this ElementId or the matching part has no BusSpec.
            return _terminalPartProvider.GetStartTerminalPartsOnly(_trDefinitionProvider.GetTrDefinitions())
                .FirstOrDefault(x => x.ElementId == systemId)?.BusSpec;
        }

        /// <summary>
        /// PBを系統に接続できるかを検証
        /// </summary>
        public PbConnectionValidationResult ValidatePbAssignment(LoadModel pb, ElementId targetSystemId)
        {
            // A load with no floor, or a floor with no elevation, fails here because the
            // same-floor filter below depends on this value.
            var targetFloorElevation = pb.Floor?.Elevation;
            if (targetFloorElevation == null)
                return PbConnectionValidationResult.Failure("負荷のフロア情報が取得できません。");

            // 対象系統の端部パーツを取得
            var systemStartParts = _terminalPartProvider.GetStartTerminalPartsOnly(_trDefinitionProvider.GetTrDefinitions());
            // If several start parts share the ElementId, the first one is used.
            var systemStartPart = systemStartParts.FirstOrDefault(x => x.ElementId == targetSystemId);

            if (systemStartPart == null)
                return PbConnectionValidationResult.Failure("対象系統の端部パーツが見つかりません。");

            // E-BD → SS-T への付け替えでは 600AF/630AF は不可
            if (BusSpecHelper.IsEbdToSst(pb.TerminalPart?.BusSpec, systemStartPart.BusSpec))
            {
                // NaN passes, and so does any other value, for example 400 or 225. Only exactly
                // 600 or 630 is rejected, and only when IsEbdToSst holds for the PB's current spec
                // and the target spec.
                double pbCapacityAf = pb.PbCapacityAf;
                if (!double.IsNaN(pbCapacityAf) && (pbCapacityAf == 600 || pbCapacityAf == 630))
                {
                    return PbConnectionValidationResult.Failure(
                        $"SS-T 系統では {pbCapacityAf}AF は使用できないため、付け替えできません。\n分岐容量を 400AF 以下に変更してから付け替えてください。");
                }
            }

            // 対象系統のPJを取得
            var allComponents = _componentTraverseService.GetAllConnectedComponents(systemStartPart);
            // Every PJ reachable from the start part is a candidate, not only those next to the
            // start part.
            var allPjs = _pluginJoinerProvider.CreatePjModelFromComponents(allComponents);
            // Elevations are compared with exact equality, so a PJ counts as on the same floor
            // only if its elevation equals the load's to the last bit. PJs with no floor never
            // match.
            var pjsOnSameFloor = allPjs
                .Where(pj => pj.Floor?.Elevation == pb.Floor?.Elevation)
                .ToList();

            if (pjsOnSameFloor.Count == 0)
                return PbConnectionValidationResult.Failure("同フロアにPJが存在しません。");

            // 空きPJが見つかったらSuccessを返す
            foreach (var pj in pjsOnSameFloor)
            {
                // Occupancy is read from the mapping service only, not from Revit connectors. The
                // first free PJ, in the order CreatePjModelFromComponents returns, is chosen.
                if (!_pbPjMappingService.HasPb(pj.ElementId))
                {
                    return PbConnectionValidationResult.Success(pj);
                }
            }

            // 全部埋まっている場合
            return PbConnectionValidationResult.Failure("同フロアの全PJに既にPBが接続されています。");
        }

        /// <summary>
        /// Returns false after showing a warning and restoring the earlier mappings. Returns true
        /// once the new PJ and system are recorded. pb.ElementId must be set, because every call
        /// here passes it on with the null-forgiving operator.
        /// </summary>
        public bool TryApplyPbConnection(LoadModel pb, ElementId targetSystemId)
        {
            ElementId? oldPjId = _pbPjMappingService.GetPjByPb(pb.ElementId!);
            ElementId? oldSystemId = _pbPjMappingService.GetSystemIdByPb(pb.ElementId!);

            // Removing the PB first means that a PB re-applied to its own system can get back the
            // PJ it already held, because HasPb no longer counts it.
            _pbPjMappingService.RemoveMappingByPb(pb.ElementId!);
            _pbPjMappingService.RemoveSystemMapping(pb.ElementId!);

            var result = ValidatePbAssignment(pb, targetSystemId);

            if (!result.IsValid)
            {
                System.Windows.MessageBox.Show(
                    result.Message,
                    "接続エラー",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);

                // Putting back the captured ids leaves the mapping state as it was before the
                // call.
                if (oldPjId != null) _pbPjMappingService.SetMapping(oldPjId, pb.ElementId!);
                if (oldSystemId != null) _pbPjMappingService.SetSystemMapping(pb.ElementId!, oldSystemId);

                return false;
            }

            // A valid result with no PJ writes nothing, so the earlier mappings stay removed while
            // true is still returned.
            if (result.AvailablePj != null)
            {
                _pbPjMappingService.SetMapping(result.AvailablePj.ElementId!, pb.ElementId!);
                _pbPjMappingService.SetSystemMapping(pb.ElementId!, targetSystemId);
            }

            return true;
        }
    }
}
