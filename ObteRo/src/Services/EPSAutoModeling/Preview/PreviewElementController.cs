/*
 * Keeps two Generic Model DirectShapes in the document to preview a rectangular box. One is a blue
 * wireframe of its twelve edges; the other is a thin, translucent orange slab on one side face,
 * chosen by a rotation step. The first DrawOrUpdate creates both shapes and sets their graphic
 * overrides in the active view, and later calls only replace their geometry under the same element
 * ids. Clear deletes them. Creating, reshaping and deleting all modify the document, so calls must
 * run inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ObteRo.Services.EPSAutoModeling.Preview;

internal sealed class PreviewElementController
{
    private readonly Document _doc;
    /// <summary>
    /// Slab depth in millimetres, converted to internal units each time the face is built.
    /// </summary>
    private readonly double _highlightFaceThicknessMm;

    /// <summary>
    /// InvalidElementId means no shape exists yet, so the next draw creates one.
    /// </summary>
    private ElementId _wireId = ElementId.InvalidElementId;
    private ElementId _faceId = ElementId.InvalidElementId;
    /// <summary>
    /// Cached once a solid fill pattern is found. It stays invalid, and is looked up again on the
    /// next face creation, if none is found.
    /// </summary>
    private ElementId _solidFillPatternId = ElementId.InvalidElementId;

    public PreviewElementController(Document doc, double highlightFaceThicknessMm)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _highlightFaceThicknessMm = highlightFaceThicknessMm;
    }

    /// <summary>
    /// Current ids, or InvalidElementId when no shape exists.
    /// </summary>
    public ElementId WireId => _wireId;
    public ElementId FaceId => _faceId;

    public void DrawOrUpdate(XYZ minXY, XYZ maxXY, double zBottom, double zTop, int rotationStep)
    {
        // Both shapes use the same bounds, so the slab sits against a side of the wireframe box.
        DrawOrUpdateWire(minXY, maxXY, zBottom, zTop);
        DrawOrUpdateFace(minXY, maxXY, zBottom, zTop, rotationStep);
    }

    /// <summary>
    /// A failed delete is swallowed and leaves the id in place. A later Clear retries it, and a
    /// later draw treats the shape as existing instead of creating a new one.
    /// </summary>
    public void Clear()
    {
        if (_wireId != ElementId.InvalidElementId)
        {
            var deleted = false;
            try
            {
                _doc.Delete(_wireId);
                deleted = true;
            }
            catch (Exception)
            {
            }

            if (deleted)
            {
                _wireId = ElementId.InvalidElementId;
            }
        }

        if (_faceId != ElementId.InvalidElementId)
        {
            var deleted = false;
            try
            {
                _doc.Delete(_faceId);
                deleted = true;
            }
            catch (Exception)
            {
            }

            if (deleted)
            {
                _faceId = ElementId.InvalidElementId;
            }
        }
    }

    private void DrawOrUpdateWire(XYZ minXY, XYZ maxXY, double zBottom, double zTop)
    {
        var edges = BuildBoxEdges(minXY, maxXY, zBottom, zTop)
            .ConvertAll(c => (GeometryObject)c);

        if (_wireId == ElementId.InvalidElementId)
        {
            var shape = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            shape.SetShape(edges);
            _wireId = shape.Id;

            // Overrides are set only at creation and only in the view that is active then; updates
            // change geometry alone.
            var overrides = new OverrideGraphicSettings();
            var previewColor = new Color(0, 120, 255);
            overrides.SetProjectionLineColor(previewColor);
            overrides.SetProjectionLineWeight(8);
            overrides.SetCutLineColor(previewColor);
            overrides.SetCutLineWeight(8);
            overrides.SetHalftone(false);

            var view = _doc.ActiveView;
            view.SetElementOverrides(_wireId, overrides);
        }
        else
        {
            // If the id no longer resolves to a DirectShape, the update does nothing and the id is
            // kept.
            if (_doc.GetElement(_wireId) is DirectShape ds)
            {
                ds.SetShape(edges);
            }
        }
    }

    private void DrawOrUpdateFace(XYZ minXY, XYZ maxXY, double zBottom, double zTop, int rotationStep)
    {
        var faceShape = BuildHighlightFaceSolid(minXY, maxXY, zBottom, zTop, rotationStep);

        if (_faceId == ElementId.InvalidElementId)
        {
            var shape = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            shape.SetShape(faceShape);
            _faceId = shape.Id;
            ApplyFrontFaceOverrides();
        }
        else
        {
            if (_doc.GetElement(_faceId) is DirectShape ds)
            {
                ds.SetShape(faceShape);
            }
        }
    }

    private IList<GeometryObject> BuildHighlightFaceSolid(XYZ minXY, XYZ maxXY, double zBottom, double zTop, int rotationStep)
    {
        // Bounds are sorted so the slab lands on the intended side whichever corner order is
        // passed; BuildBoxEdges uses the corners as given.
        var minX = Math.Min(minXY.X, maxXY.X);
        var maxX = Math.Max(minXY.X, maxXY.X);
        var minY = Math.Min(minXY.Y, maxXY.Y);
        var maxY = Math.Max(minXY.Y, maxXY.Y);

        XYZ p1, p2, p3, p4, normal;
        // Step 0 picks the minimum-Y face, 1 maximum-X, 2 maximum-Y and 3 minimum-X; for example,
        // step 5 gives 1. C# % keeps the sign, so negative steps that are not multiples of 4 fall
        // to the default, minimum-X case.
        switch (rotationStep % 4)
        {
            case 0:
                p1 = new XYZ(minX, minY, zBottom);
                p2 = new XYZ(maxX, minY, zBottom);
                p3 = new XYZ(maxX, minY, zTop);
                p4 = new XYZ(minX, minY, zTop);
                normal = -XYZ.BasisY;
                break;
            case 1:
                p1 = new XYZ(maxX, minY, zBottom);
                p2 = new XYZ(maxX, maxY, zBottom);
                p3 = new XYZ(maxX, maxY, zTop);
                p4 = new XYZ(maxX, minY, zTop);
                normal = XYZ.BasisX;
                break;
            case 2:
                p1 = new XYZ(minX, maxY, zBottom);
                p2 = new XYZ(maxX, maxY, zBottom);
                p3 = new XYZ(maxX, maxY, zTop);
                p4 = new XYZ(minX, maxY, zTop);
                normal = XYZ.BasisY;
                break;
            default:
                p1 = new XYZ(minX, minY, zBottom);
                p2 = new XYZ(minX, maxY, zBottom);
                p3 = new XYZ(minX, maxY, zTop);
                p4 = new XYZ(minX, minY, zTop);
                normal = -XYZ.BasisX;
                break;
        }

        // The rectangle lies in the face's plane and is extruded along the outward normal, so the
        // slab grows outside the box rather than into it.
        var loop = new CurveLoop();
        loop.Append(Line.CreateBound(p1, p2));
        loop.Append(Line.CreateBound(p2, p3));
        loop.Append(Line.CreateBound(p3, p4));
        loop.Append(Line.CreateBound(p4, p1));

        var thickness = UnitUtils.ConvertToInternalUnits(_highlightFaceThicknessMm, UnitTypeId.Millimeters);
        var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, normal, thickness);
        return new List<GeometryObject> { solid };
    }

    private void ApplyFrontFaceOverrides()
    {
        if (_faceId == ElementId.InvalidElementId) return;

        if (_solidFillPatternId == ElementId.InvalidElementId)
        {
            _solidFillPatternId = GetSolidFillPatternId();
        }

        var overrides = new OverrideGraphicSettings();
        var highlightColor = new Color(255, 170, 0);
        if (_solidFillPatternId != ElementId.InvalidElementId)
        {
            overrides.SetSurfaceForegroundPatternId(_solidFillPatternId);
            overrides.SetSurfaceForegroundPatternColor(highlightColor);
        }
        // Without a solid fill pattern, the surface gets no colored fill, only transparency and
        // orange edges.
        overrides.SetSurfaceTransparency(60);
        overrides.SetProjectionLineColor(highlightColor);
        overrides.SetProjectionLineWeight(1);
        overrides.SetCutLineColor(highlightColor);
        overrides.SetCutLineWeight(1);

        var view = _doc.ActiveView;
        view.SetElementOverrides(_faceId, overrides);
    }

    private ElementId GetSolidFillPatternId()
    {
        try
        {
            // Returns the first FillPatternElement whose pattern is solid. If the scan finds none
            // or throws, the result is InvalidElementId.
            var fillPatternElements = new FilteredElementCollector(_doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>();

            foreach (var fillPatternElement in fillPatternElements)
            {
                var fillPattern = fillPatternElement.GetFillPattern();
                if (fillPattern != null && fillPattern.IsSolidFill)
                {
                    return fillPatternElement.Id;
                }
            }
        }
        catch (Exception)
        {
        }

        return ElementId.InvalidElementId;
    }

    private List<Curve> BuildBoxEdges(XYZ minXY, XYZ maxXY, double zBottom, double zTop)
    {
        // The bottom ring p1–p4 and the top ring p5–p8 share the same XY corners. The edges are
        // the two rings plus the four verticals between them.
        var p1 = new XYZ(minXY.X, minXY.Y, zBottom);
        var p2 = new XYZ(maxXY.X, minXY.Y, zBottom);
        var p3 = new XYZ(maxXY.X, maxXY.Y, zBottom);
        var p4 = new XYZ(minXY.X, maxXY.Y, zBottom);

        var p5 = new XYZ(minXY.X, minXY.Y, zTop);
        var p6 = new XYZ(maxXY.X, minXY.Y, zTop);
        var p7 = new XYZ(maxXY.X, maxXY.Y, zTop);
        var p8 = new XYZ(minXY.X, maxXY.Y, zTop);

        return new List<Curve>
        {
            Line.CreateBound(p1, p2),
            Line.CreateBound(p2, p3),
            Line.CreateBound(p3, p4),
            Line.CreateBound(p4, p1),
            Line.CreateBound(p5, p6),
            Line.CreateBound(p6, p7),
            Line.CreateBound(p7, p8),
            Line.CreateBound(p8, p5),
            Line.CreateBound(p1, p5),
            Line.CreateBound(p2, p6),
            Line.CreateBound(p3, p7),
            Line.CreateBound(p4, p8)
        };
    }
}
