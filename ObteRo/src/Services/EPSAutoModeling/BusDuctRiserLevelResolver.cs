/*
 * Finds the elevation, in the document's internal units, that a bus duct riser starts from. It
 * uses the level whose name matches the given label, or otherwise the lowest level in the
 * document.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ObteRo.Services.EPSAutoModeling;

internal sealed class BusDuctRiserLevelResolver
{
    private readonly Document _doc;

    public BusDuctRiserLevelResolver(Document doc)
    {
        _doc = doc ?? throw new System.ArgumentNullException(nameof(doc));
    }

    public double ResolveBaseFloorElevationInternal(string? baseFloorLabel)
    {
        if (!string.IsNullOrWhiteSpace(baseFloorLabel))
        {
            // Names are compared ignoring case. If several levels share the name, the first one
            // the collector yields wins.
            var matchingLevel = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .FirstOrDefault(level => string.Equals(level.Name, baseFloorLabel, System.StringComparison.OrdinalIgnoreCase));
            if (matchingLevel != null)
            {
                return matchingLevel.Elevation;
            }
        }

        // This path is reached when the label is blank or matches no level. For example, levels at
        // -3.0 and 10.0 give -3.0, and a document with no levels gives 0.
        var levels = new List<Level>();
        levels.AddRange(new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>());

        return levels.Count == 0
            ? 0
            : levels.Min(level => level.Elevation);
    }
}
