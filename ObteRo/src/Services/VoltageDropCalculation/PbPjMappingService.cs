/*
 * Holds three in-memory dictionaries keyed by ElementId: PJ to PB, PB back to PJ, and PB to
 * system. These are the shared state that the validator, the builder and callers read and write.
 * SetMapping and RemoveMappingByPb keep the two PJ/PB directions in step for a single pair.
 * UpdatePbId and UpdateSystemIds re-key entries when elements get new ids. Nothing is persisted;
 * state lasts as long as this instance.
 */
using Autodesk.Revit.DB;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Services.VoltageDropCalculation;

/// <summary>
/// PJとPBの対応関係を管理するサービス
/// </summary>
public class PbPjMappingService : IPbPjMappingService
{
    private readonly Dictionary<ElementId, ElementId> _pjToPbMap = [];
    private readonly Dictionary<ElementId, ElementId> _pbToPjMap = [];
    private readonly Dictionary<ElementId, ElementId> _pbToSystemMap = [];

    #region 系統マッピング

    public void SetSystemMapping(ElementId pbId, ElementId systemId)
    {
        _pbToSystemMap[pbId] = systemId;
    }

    public ElementId? GetSystemIdByPb(ElementId pbId)
    {
        return _pbToSystemMap.TryGetValue(pbId, out var id) ? id : null;
    }

    public void RemoveSystemMapping(ElementId pbId)
    {
        _pbToSystemMap.Remove(pbId);
    }

    #endregion

    #region PJ↔PBマッピング

    /// <summary>
    /// Assigning a PJ that already has a PB replaces that PB in the forward map, but the earlier
    /// PB's reverse entry is left in place.
    /// </summary>
    public void SetMapping(ElementId pjId, ElementId pbId)
    {
        _pjToPbMap[pjId] = pbId;
        _pbToPjMap[pbId] = pjId;
    }

    public void RemoveMappingByPb(ElementId pbId)
    {
        // A linear scan by value. With no match, the default pair's Key is null, which the check
        // below filters out. If several PJs hold this PB, only the first one found is cleared.
        var pjId = _pjToPbMap.FirstOrDefault(kvp => kvp.Value == pbId).Key;

        if (pjId != null && pjId != ElementId.InvalidElementId)
        {
            _pjToPbMap.Remove(pjId);
        }

        _pbToPjMap.Remove(pbId);
    }

    /// <summary>
    /// Only the forward map is consulted; the validator treats a PJ as free exactly when it has no
    /// key here.
    /// </summary>
    public bool HasPb(ElementId pjId)
    {
        return _pjToPbMap.ContainsKey(pjId);
    }

    public ElementId? GetPb(ElementId pjId)
    {
        return _pjToPbMap.TryGetValue(pjId, out var pbId) ? pbId : null;
    }

    public ElementId? GetPjByPb(ElementId pbId)
    {
        return _pbToPjMap.TryGetValue(pbId, out var pjId) ? pjId : null;
    }

    public void Clear() 
    {
        _pjToPbMap.Clear();
        _pbToPjMap.Clear();
        _pbToSystemMap.Clear();
    }

    #endregion

    #region 置換処理

    /// <summary>
    /// Example: PB 100 mapped to PJ 7 and system 3. UpdatePbId(100, 200) leaves 200→7 in the
    /// reverse map, 7→200 in the forward map and 200→3 in the system map. An oldId that appears in
    /// no map changes nothing.
    /// </summary>
    public void UpdatePbId(ElementId oldId, ElementId newId)
    {
        if (oldId == newId) return;

        // Pb ↔ Pj
        if (_pbToPjMap.TryGetValue(oldId, out var pjId))
        {
            pjId ??= ElementId.InvalidElementId;
            _pbToPjMap.Remove(oldId);
            _pbToPjMap[newId] = pjId;

            // The forward entry is rewritten whenever the PJ is present, without checking that it
            // still held oldId.
            if (_pjToPbMap.ContainsKey(pjId))
            {
                _pjToPbMap[pjId] = newId;
            }
        }

        // Pb ↔ System
        if (_pbToSystemMap.TryGetValue(oldId, out var systemId))
        {
            systemId ??= ElementId.InvalidElementId;
            _pbToSystemMap.Remove(oldId);
            _pbToSystemMap[newId] = systemId;
        }
    }

    /// <summary>
    /// Keys are old system ids and values are the instances that replace them; every PB pointing at
    /// an old id is moved to the instance's Id.
    /// </summary>
    public void UpdateSystemIds(Dictionary<ElementId, FamilyInstance> map)
    {
        foreach (var kvp in map)
            UpdateSystemId(kvp.Key, kvp.Value.Id);
    }

    private void UpdateSystemId(ElementId oldSystemId, ElementId newSystemId)
    {
        // Matches are copied to a list first, so the writes below do not happen while the
        // dictionary itself is being enumerated. Renames apply in the order of the dictionary
        // passed in, so a PB moved to an id that is also a later old key moves again.
        var entries = _pbToSystemMap
            .Where(kv => kv.Value == oldSystemId)
            .ToList();

        foreach (var kv in entries)
            _pbToSystemMap[kv.Key] = newSystemId;
    }

    #endregion
}
