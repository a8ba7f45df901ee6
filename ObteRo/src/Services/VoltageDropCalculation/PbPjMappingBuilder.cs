/*
 * Rebuilds the PB-to-PJ and PB-to-system mappings from live Revit connections. BuildFromComponents
 * clears the mapping service and visits every component in every list of the map; the dictionary
 * keys are not read. For each PJ that is a FamilyInstance, it follows connectors described "PB" to
 * connected connectors also described "PB" and records the owning PB against the PJ. It then links
 * that PB to the start terminal part whose SystemNumber equals the PB's 系統No parameter.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class PbPjMappingBuilder : IPbPjMappingBuilder
    {
        private readonly IPbPjMappingService _mappingService;

        public PbPjMappingBuilder(IPbPjMappingService mappingService)
        {
            _mappingService = mappingService;
        }

        public void BuildFromComponents(
            Dictionary<string, List<ComponentModel>> systemComponentsMap,
            List<TerminalPartModel> terminalStartParts)
        {
            // Clearing first drops every earlier mapping, including links set through
            // TryApplyPbConnection that no PB connector connection backs.
            _mappingService.Clear();

            foreach (var components in systemComponentsMap.Values)
            {
                foreach (var comp in components)
                {
                    TryMapComponent(comp, terminalStartParts);
                }
            }
        }

        private void TryMapComponent(ComponentModel comp, List<TerminalPartModel> terminalStartParts)
        {
            // Components not flagged as PJ, or whose element is not a FamilyInstance, add nothing.
            if (!comp.IsPJ || comp.Element is not FamilyInstance pjInstance)
                return;

            var connectors = pjInstance.MEPModel?.ConnectorManager?.Connectors;
            if (connectors == null) return;

            foreach (Connector connector in connectors)
            {
                if (connector.Description != "PB") continue;

                MapConnectedPbs(connector, pjInstance, terminalStartParts);
            }
        }

        private void MapConnectedPbs(Connector pjConnector, FamilyInstance pjInstance, List<TerminalPartModel> terminalStartParts)
        {
            foreach (Connector connected in pjConnector.AllRefs.Cast<Connector>())
            {
                if (connected.Description != "PB") continue;

                var pbId = connected.Owner.Id;
                // If one PJ has several connected PBs, the PJ-side entry ends up holding the last
                // one, while each PB still maps back to this PJ.
                _mappingService.SetMapping(pjInstance.Id, pbId);

                MapSystemIfAvailable(connected.Owner, pbId, terminalStartParts);
            }
        }

        private void MapSystemIfAvailable(Element pbElement, ElementId pbId, List<TerminalPartModel> terminalParts)
        {
            if (pbElement == null) return;

            string systemNumber = RevitUtilities.GetStringParam(pbElement, "系統No");
            // With no 系統No value the PB keeps its PJ mapping but gets no system mapping.
            if (string.IsNullOrEmpty(systemNumber)) return;

            // Matching is exact string equality on the system number, and the first matching part
            // wins.
            var matchedPart = terminalParts.FirstOrDefault(p => p.SystemNumber == systemNumber);
            if (matchedPart != null)
            {
                _mappingService.SetSystemMapping(pbId, matchedPart.ElementId!);
            }
        }
    }
}
