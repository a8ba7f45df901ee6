/*
 * Finds a vertical extent for a plan rectangle from Revit levels. GetBottomTopLevelsForRect
 * collects the distinct levels that host floors overlapping the rectangle.
 * TryGetVerticalSpanByFloorsOrAllLevels uses the lowest and highest of those levels, or else the
 * lowest and highest of all levels in the document.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace ObteRo.Services.EPSAutoModeling.Preview;

internal sealed class LevelSpanResolver
{
    private readonly Document _doc;

    public LevelSpanResolver(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    /// <summary>
    /// Succeeds with floors only when they give two different levels. Floors on one level, or on
    /// none, drop to the document-wide span. With fewer than two levels in total, both outputs are
    /// NaN and the result is false.
    /// </summary>
    public bool TryGetVerticalSpanByFloorsOrAllLevels(XYZ minXY, XYZ maxXY, out double zBottom, out double zTop)
    {
        var (bottom, top) = GetBottomTopLevelsForRect(minXY, maxXY);
        if (bottom != null && top != null && bottom.Id != top.Id)
        {
            zBottom = bottom.Elevation;
            zTop = top.Elevation;
            return true;
        }

        var levels = new FilteredElementCollector(_doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(l => l.Elevation)
            .ToList();

        if (levels.Count >= 2)
        {
            zBottom = levels[0].Elevation;
            zTop = levels[levels.Count - 1].Elevation;
            return true;
        }

        zBottom = double.NaN;
        zTop = double.NaN;
        return false;
    }

    public (Level? bottom, Level? top) GetBottomTopLevelsForRect(XYZ minXY, XYZ maxXY)
    {
        // The Z range of ±1e6 makes the test effectively planar, so floors at any height count.
        // Corners are sorted, so either diagonal order works.
        var bbMin = new XYZ(Math.Min(minXY.X, maxXY.X), Math.Min(minXY.Y, maxXY.Y), -1e6);
        var bbMax = new XYZ(Math.Max(minXY.X, maxXY.X), Math.Max(minXY.Y, maxXY.Y), 1e6);
        var outline = new Outline(bbMin, bbMax);
        var filter = new BoundingBoxIntersectsFilter(outline);

        var levels = new FilteredElementCollector(_doc)
            .OfClass(typeof(Floor))
            .WherePasses(filter)
            .Cast<Floor>()
            .ToList()
            .Select(f => _doc.GetElement(f.LevelId) as Level)
            .Where(lv => lv != null)
            .GroupBy(lv => lv!.Id.Value)
            .Select(g => g.First()!)
            .OrderBy(lv => lv.Elevation)
            .ToList();

        if (levels.Count >= 2)
        {
            return (levels[0], levels[levels.Count - 1]);
        }
        if (levels.Count == 1)
        {
            return (levels[0], levels[0]);
        }
        return (null, null);
    }
}
