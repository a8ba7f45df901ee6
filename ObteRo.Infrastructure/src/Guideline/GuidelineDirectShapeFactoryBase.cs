/*
 * Creates Generic Model DirectShape elements from geometry and gives them per-element graphic
 * overrides in the document's active view. The id of a solid fill pattern is looked up on first
 * use and cached for later override calls.
 */
using Autodesk.Revit.DB;
using FillPatternElement = Autodesk.Revit.DB.FillPatternElement;

namespace ObteRo.Infrastructure.Guideline;

internal abstract class GuidelineDirectShapeFactoryBase
{
    private readonly Document _document;
    /// <summary>
    /// Stays InvalidElementId when the document has no solid fill pattern, so the lookup then runs
    /// again on every ApplyOverrides call.
    /// </summary>
    private ElementId _solidFillPatternId = ElementId.InvalidElementId;

    protected GuidelineDirectShapeFactoryBase(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
    }

    protected DirectShape CreateDirectShape(IList<GeometryObject> shape)
    {
        ArgumentNullException.ThrowIfNull(shape);

        var directShape = DirectShape.CreateElement(_document, new ElementId(BuiltInCategory.OST_GenericModel));
        directShape.SetShape(shape);
        return directShape;
    }

    protected void ApplyOverrides(ElementId elementId, Color lineColor, Color surfaceColor, int surfaceTransparency)
    {
        if (_solidFillPatternId == ElementId.InvalidElementId)
        {
            _solidFillPatternId = GetSolidFillPatternId();
        }

        var overrides = new OverrideGraphicSettings();

        // Without a solid fill pattern, no fill colour is set and only transparency and line
        // overrides apply.
        if (_solidFillPatternId != ElementId.InvalidElementId)
        {
            overrides.SetSurfaceForegroundPatternId(_solidFillPatternId);
            overrides.SetSurfaceForegroundPatternColor(surfaceColor);
        }

        overrides.SetSurfaceTransparency(surfaceTransparency);
        overrides.SetProjectionLineColor(lineColor);
        overrides.SetProjectionLineWeight(4);
        overrides.SetCutLineColor(lineColor);
        overrides.SetCutLineWeight(4);

        // With no active view the overrides are built but never applied, and the element keeps its
        // default graphics.
        if (_document.ActiveView == null)
        {
            return;
        }

        _document.ActiveView.SetElementOverrides(elementId, overrides);
    }

    private ElementId GetSolidFillPatternId()
    {
        foreach (var element in new FilteredElementCollector(_document).OfClass(typeof(FillPatternElement)))
        {
            // The first solid fill pattern in collector order is used.
            if (element is FillPatternElement fillPatternElement && fillPatternElement.GetFillPattern().IsSolidFill)
            {
                return fillPatternElement.Id;
            }
        }

        return ElementId.InvalidElementId;
    }
}
