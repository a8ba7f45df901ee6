/*
 * Keeps detail table rows per system element ID in a dictionary exposed read-only. SetCache
 * replaces any earlier entry for the same ID, and Clear drops every entry.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using System.Collections.Generic;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class DetailTableCacheProvider : IDetailTableCacheProvider
    {
        private readonly Dictionary<ElementId, List<VoltageDropRowModel>> _cache = [];

        public IReadOnlyDictionary<ElementId, List<VoltageDropRowModel>> DetailTableCache => _cache;

        public void SetCache(ElementId systemId, List<VoltageDropRowModel> rows)
        {
            _cache[systemId] = rows;
        }

        public void Clear()
        {
            _cache.Clear();
        }
    }
}
