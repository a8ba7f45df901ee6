/*
 * Loads the per-spec rating table once, in the constructor, and serves every query from that one
 * model. It can return the sorted ratings for one bus spec, matched after BusSpecHelper.Normalize
 * with DefaultSpec and then the table's first entry as fallbacks. It can also return the sorted
 * distinct union of all specs, or the spec keys themselves. Each query builds a new list, so
 * callers can change the result without touching _model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class PbTypeRatingsProvider : IPbTypeRatingsProvider
    {
        private const string DefaultSpec = "EBD";

        private readonly PbTypeRatingsModel _model;

        public PbTypeRatingsProvider()
        {
            var loader  = new PbTypeRatingsJsonLoader();
            _model      = loader.LoadPbTypeRatings();
        }

        /// <summary>
        /// An empty or null busSpec goes straight to DefaultSpec; otherwise the first key whose
        /// normalized form equals the normalized input is used, and no match also falls back to
        /// DefaultSpec. The count check above lets GetRatingsForKey rely on a non-empty dictionary.
        /// </summary>
        public List<double> GetRatings(string? busSpec)
        {
            if (_model.RatingsBySpec == null || _model.RatingsBySpec.Count == 0)
                return new List<double>();

            string? fallbackKey = string.IsNullOrEmpty(busSpec)
                ? DefaultSpec
                : _model.RatingsBySpec.Keys
                    .FirstOrDefault(key => BusSpecHelper.Normalize(key) == BusSpecHelper.Normalize(busSpec));

            return GetRatingsForKey(fallbackKey ?? DefaultSpec);
        }

        public List<double> GetAllRatings()
        {
            if (_model.RatingsBySpec == null || _model.RatingsBySpec.Count == 0)
                return new List<double>();

            var all = new List<double>();
            foreach (var ratings in _model.RatingsBySpec.Values)
                all.AddRange(ratings);

            // Distinct values in ascending order: specs A = [50, 20] and B = [20, 80] give [20,
            // 50, 80].
            return all.Distinct().OrderBy(r => r).ToList();
        }

        public List<string> GetAvailableSpecs()
        {
            if (_model.RatingsBySpec == null)
                return new List<string>();

            var keys = _model.RatingsBySpec.Keys;
            var list = new List<string>(keys.Count);
            // SetCount sizes the list to the key count so the span can be filled in place; keys
            // come out in the dictionary's enumeration order.
            System.Runtime.InteropServices.CollectionsMarshal.SetCount(list, keys.Count);
            var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list);
            int i = 0;
            foreach (var k in keys)
                span[i++] = k;
            return list;
        }

        private List<double> GetRatingsForKey(string key)
        {
            // A missing key, including a DefaultSpec that is absent from the table, falls through
            // to the first entry the dictionary enumerates.
            if (_model.RatingsBySpec.TryGetValue(key, out var ratings))
            {
                var sorted = new List<double>();
                sorted.AddRange(ratings.OrderBy(r => r));
                return sorted;
            }

            // Fallback to first available spec
            var first = _model.RatingsBySpec.FirstOrDefault();
            if (first.Value == null)
                return new List<double>();

            var fallbackSorted = new List<double>();
            fallbackSorted.AddRange(first.Value.OrderBy(r => r));
            return fallbackSorted;
        }
    }
}
