/*
 * Looks up family types for bus duct riser parts by family name plus wiring pattern and rated
 * current. The parts are straight runs, PJ pieces and three kinds of end part. Each public lookup
 * turns a model type into a family name through the injected name resolver, using a fixed part
 * token such as "HD" or "PJ". It then searches the document's family symbols for a type whose name
 * contains the default voltage, wiring and current tokens. Every result, including a miss, is
 * cached per instance in one of three dictionaries, so families loaded later are not seen by an
 * existing instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling;

internal sealed class BusDuctRiserSymbolResolver
{
    private readonly Document _doc;
    private readonly EpsAutoModelingFamilyNameResolver _familyNameResolver;
    private readonly string _defaultVoltageToken;
    /// <summary>
    /// Each cache maps "family|wiring|current" to the symbol found, or to null for a remembered
    /// miss. Keys compare ignoring case.
    /// </summary>
    private readonly Dictionary<string, FamilySymbol?> _busDuctSymbolCacheByKey;
    private readonly Dictionary<string, FamilySymbol?> _pjSymbolCacheByKey;
    private readonly Dictionary<string, FamilySymbol?> _endPartSymbolCacheByKey;

    public BusDuctRiserSymbolResolver(
        Document doc,
        EpsAutoModelingFamilyNameResolver familyNameResolver,
        string defaultVoltageToken)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _familyNameResolver = familyNameResolver ?? throw new ArgumentNullException(nameof(familyNameResolver));
        _defaultVoltageToken = defaultVoltageToken ?? throw new ArgumentNullException(nameof(defaultVoltageToken));
        _busDuctSymbolCacheByKey = new Dictionary<string, FamilySymbol?>(System.StringComparer.OrdinalIgnoreCase);
        _pjSymbolCacheByKey = new Dictionary<string, FamilySymbol?>(System.StringComparer.OrdinalIgnoreCase);
        _endPartSymbolCacheByKey = new Dictionary<string, FamilySymbol?>(System.StringComparer.OrdinalIgnoreCase);
    }

    public bool TryResolveBusDuctSymbol(string modelType, string wiringPattern, string ratedCurrent, out FamilySymbol? symbol)
    {
        return TryResolveSymbol(_busDuctSymbolCacheByKey, ResolveBusDuctFamilyName(modelType), wiringPattern, ratedCurrent, out symbol);
    }

    public bool TryResolvePjSymbol(string modelType, string wiringPattern, string ratedCurrent, out FamilySymbol? symbol)
    {
        return TryResolveSymbol(_pjSymbolCacheByKey, ResolvePjFamilyName(modelType), wiringPattern, ratedCurrent, out symbol);
    }

    public bool TryResolveEndPartSymbol(
        string modelType,
        EpsAutoModelingBusDuctEndPartKind kind,
        string wiringPattern,
        string ratedCurrent,
        out FamilySymbol? symbol)
    {
        // Works like TryResolveSymbol but keeps its own cache. An unknown kind yields an empty
        // family name, which is keyed and searched like any other name.
        var familyName = ResolveEndPartFamilyName(modelType, kind);
        var cacheKey = $"{familyName}|{wiringPattern}|{ratedCurrent}";
        if (_endPartSymbolCacheByKey.TryGetValue(cacheKey, out var cachedSymbol))
        {
            symbol = cachedSymbol;
            return cachedSymbol != null;
        }

        var resolved = TryResolveSymbolCore(familyName, wiringPattern, ratedCurrent, out var resolvedSymbol);
        _endPartSymbolCacheByKey[cacheKey] = resolvedSymbol;
        symbol = resolvedSymbol;
        return resolved;
    }

    public string ResolveBusDuctFamilyName(string modelType)
    {
        return _familyNameResolver.Resolve(modelType, "HD");
    }

    public string ResolvePjFamilyName(string modelType)
    {
        return _familyNameResolver.Resolve(modelType, "PJ");
    }

    /// <summary>
    /// Maps Ded to "DED", Fejd to "FEJD" and Fejs to "FEJS". Any other kind returns an empty string
    /// without calling the name resolver.
    /// </summary>
    public string ResolveEndPartFamilyName(string modelType, EpsAutoModelingBusDuctEndPartKind kind)
    {
        return kind switch
        {
            EpsAutoModelingBusDuctEndPartKind.Ded => _familyNameResolver.Resolve(modelType, "DED"),
            EpsAutoModelingBusDuctEndPartKind.Fejd => _familyNameResolver.Resolve(modelType, "FEJD"),
            EpsAutoModelingBusDuctEndPartKind.Fejs => _familyNameResolver.Resolve(modelType, "FEJS"),
            _ => string.Empty
        };
    }

    private bool TryResolveSymbol(
        IDictionary<string, FamilySymbol?> cache,
        string familyName,
        string wiringPattern,
        string ratedCurrent,
        out FamilySymbol? symbol)
    {
        // Example: family "X", wiring "W1" and current "400A" give the key "X|W1|400A". A cached
        // null also returns here, with false, so a miss is never searched twice.
        var cacheKey = $"{familyName}|{wiringPattern}|{ratedCurrent}";
        if (cache.TryGetValue(cacheKey, out var cachedSymbol))
        {
            symbol = cachedSymbol;
            return cachedSymbol != null;
        }

        var resolved = TryResolveSymbolCore(familyName, wiringPattern, ratedCurrent, out var resolvedSymbol);
        cache[cacheKey] = resolvedSymbol;
        symbol = resolvedSymbol;
        return resolved;
    }

    private bool TryResolveSymbolCore(
        string familyName,
        string wiringPattern,
        string ratedCurrent,
        out FamilySymbol? match)
    {
        // Gathers every family symbol in the document whose family name equals familyName,
        // ignoring case.
        var symbols = new List<FamilySymbol>();
        symbols.AddRange(new FilteredElementCollector(_doc)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .Where(symbol => string.Equals(symbol.FamilyName, familyName, System.StringComparison.OrdinalIgnoreCase)));

        // Spaces are stripped from both tokens and from each symbol name, so "400 A" matches
        // "400A". A null or empty token becomes "", which Contains accepts for any name, so that
        // criterion then has no effect.
        var wiringToken = (wiringPattern ?? string.Empty).Replace(" ", "");
        var currentToken = (ratedCurrent ?? string.Empty).Replace(" ", "");
        // The first symbol, in collector order, whose name contains all three tokens ignoring case
        // is chosen.
        match = symbols.FirstOrDefault(symbol =>
        {
            var symbolName = (symbol.Name ?? string.Empty).Replace(" ", "");
            return symbolName.Contains(_defaultVoltageToken, System.StringComparison.OrdinalIgnoreCase) &&
                   symbolName.Contains(wiringToken, System.StringComparison.OrdinalIgnoreCase) &&
                   symbolName.Contains(currentToken, System.StringComparison.OrdinalIgnoreCase);
        });

        return match != null;
    }
}
