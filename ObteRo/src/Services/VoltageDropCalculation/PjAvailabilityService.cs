/*
 * For each start terminal found from the TR definitions, works out which of the given floor
 * elevations that system cannot offer a PJ on. The system's components are traversed and turned
 * into PJ models, and their floor elevations are collected. A floor is marked when the system has
 * no PJ there, or when every PJ there already has a PB in the PB-PJ mapping. The result is keyed
 * by the start terminal's ElementId, and systems with no marked floors get no entry.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;

namespace ObteRo.Services.VoltageDropCalculation
{
    /// <summary>
    /// PJ 利用可能階判定サービス
    /// </summary>
    public class PjAvailabilityService : IPjAvailabilityService
    {
        private ITrDefinitionProvider _trDefinitionProvider;
        private ITerminalPartProvider _terminalPartProvider;
        private IComponentTraverseService _componentTraverseService;
        private IPluginJoinerProvider _pluginJoinerProvider;
        private IPbPjMappingService _pbPjMappingService;

        public PjAvailabilityService(
            ITrDefinitionProvider trDefinitionProvider,
            ITerminalPartProvider terminalPartProvider,
            IComponentTraverseService componentTraverseService,
            IPluginJoinerProvider pluginJoinerProvider,
            IPbPjMappingService pbPjMappingService)
        {
            _trDefinitionProvider = trDefinitionProvider;
            _terminalPartProvider = terminalPartProvider;
            _componentTraverseService = componentTraverseService;
            _pluginJoinerProvider = pluginJoinerProvider;
            _pbPjMappingService = pbPjMappingService;
        }

        public Dictionary<ElementId, HashSet<double>> GetUnavailableFloorsBySystem(
            IEnumerable<double> floorElevations)
        {
            // Copying into a HashSet drops duplicate elevations, so each floor is tested once per
            // system.
            var allFloors       = new HashSet<double>();
            foreach (var e in floorElevations)
                allFloors.Add(e);

            var result          = new Dictionary<ElementId, HashSet<double>>();
            var trDefinitions   = _trDefinitionProvider.GetTrDefinitions();

            foreach (var startTerminal in _terminalPartProvider.GetStartTerminalPartsOnly(trDefinitions))
            {
                var systemId    = startTerminal.ElementId;
                var components  = _componentTraverseService.GetAllConnectedComponents(startTerminal);
                var pjModels    = _pluginJoinerProvider.CreatePjModelFromComponents(components);
                var pjFloors    = new HashSet<double>();
                // PJs with no Floor are skipped, so they never make a floor count as present.
                foreach (var e in from pj in pjModels where pj.Floor?.Elevation != null select pj.Floor!.Elevation)
                    pjFloors.Add(e);

                foreach (var floor in allFloors)
                {
                    // Elevations are matched by exact double equality, so floorElevations must
                    // carry the same values as the FloorModel elevations.
                    bool systemHasFloor = pjFloors.Contains(floor);

                    // 当該階の PJ が存在しても、全 PJ が PB 接続済みの場合は利用不能
                    bool anyPjNotPassed = systemHasFloor &&
                        pjModels.Any(pj =>
                            pj.Floor != null &&
                            pj.Floor.Elevation == floor &&
                            !_pbPjMappingService.HasPb(pj.ElementId));

                    // Example: floor 3.0 whose PJs P1 and P2 are both mapped to a PB gives
                    // anyPjNotPassed false, so 3.0 is added; if P2 had no PB, 3.0 would not be
                    // added.
                    if (!systemHasFloor || !anyPjNotPassed)
                    {
                        if (!result.TryGetValue(systemId, out var floorSet))
                        {
                            floorSet = new HashSet<double>();
                            result[systemId] = floorSet;
                        }
                        floorSet.Add(floor);
                    }
                }
            }

            return result;
        }
    }
}
