/*
 * Builds one column group per EPS room from the load models, listing the start terminal parts (by
 * element id) whose systems that room's loads belong to. Start terminal parts for all TR
 * definitions are fetched, filtered and sorted, then turned into a system-number-to-id map. Loads
 * are grouped by room name and each group's system numbers are resolved through that map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;

namespace ObteRo.Services.VoltageDropCalculation;

public class EpsDefinitionProvider : IEpsDefinitionProvider
{
    private readonly ITerminalPartProvider _terminalPartProvider;

    private readonly ITrDefinitionProvider _trProvider;

    public EpsDefinitionProvider(ITrDefinitionProvider trProvider, ITerminalPartProvider terminalPartProvider)
    {
        _trProvider = trProvider;
        _terminalPartProvider = terminalPartProvider;
    }

    public List<ParentColumnGroup> GetEpsGroups(List<LoadModel> loadModels)
    {
        var systemModels = new List<TerminalPartModel>();
        // Only parts with an element id and a non-blank system number can be mapped. The sort by
        // TR name, system number and id gives a fixed order.
        systemModels.AddRange(from p in _terminalPartProvider.GetStartTerminalPartsOnly(_trProvider.GetTrDefinitions()).Where((TerminalPartModel p) => p.ElementId != null && !string.IsNullOrWhiteSpace(p.SystemNumber))
            .OrderBy((TerminalPartModel p) => p.TrDefinition?.TrName ?? string.Empty, NaturalComparer.Instance).ThenBy((TerminalPartModel p) => p.SystemNumber, NaturalComparer.Instance)
            .ThenBy((TerminalPartModel p) => p.ElementId.ToString(), StringComparer.Ordinal)
            select p);
        // System numbers must be unique among these parts, because ToDictionary throws on a
        // repeated key.
        Dictionary<string, ElementId> sysNumToElementId = systemModels.ToDictionary((TerminalPartModel p) => p.SystemNumber, (TerminalPartModel p) => p.ElementId);
        List<IGrouping<string, LoadModel>> roomGroups = new List<IGrouping<string, LoadModel>>();
        // Loads with no system number or no room name are dropped. Room names are grouped by exact
        // ordinal match and the groups are ordered naturally.
        roomGroups.AddRange(loadModels
            .Where((LoadModel l) => !string.IsNullOrWhiteSpace(l.TerminalPart?.SystemNumber) && !string.IsNullOrWhiteSpace(l.TerminalPart?.Eps?.RoomName))
            .GroupBy((LoadModel l) => l.TerminalPart.Eps.RoomName, StringComparer.Ordinal)
            .OrderBy((IGrouping<string, LoadModel> g) => g.Key, NaturalComparer.Instance));
        List<ParentColumnGroup> groups = new List<ParentColumnGroup>(roomGroups.Count);
        foreach (IGrouping<string, LoadModel> item in roomGroups)
        {
            string key = item.Key;
            List<ElementId> systemIds = new List<ElementId>();
            // System numbers missing from the map are skipped. The rest are sorted naturally, so
            // "S2" comes before "S10", and DistinctBy keeps the first occurrence of each id.
            systemIds.AddRange(item.Select((LoadModel l) => l.TerminalPart.SystemNumber)
                .Where(sysNumToElementId.ContainsKey)
                .OrderBy((string sysNum) => sysNum, NaturalComparer.Instance)
                .Select((string sysNum) => sysNumToElementId[sysNum]).DistinctBy((ElementId eid) => eid));
            // The second argument is always null for these groups.
            groups.Add(new ParentColumnGroup(key, null, systemIds));
        }
        return groups;
    }

    public EpsModel CreateEpsModel(string roomName)
    {
        return new EpsModel(roomName);
    }
}
