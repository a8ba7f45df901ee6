/*
 * Draws a drag preview in the Revit document: a cube marker at the current point and a
 * square-section bar from the base point to it. Both are Generic Model DirectShape elements
 * coloured in the active view. The first DrawOrUpdate creates the two elements and stores their
 * ids, and later calls only replace their geometry. The elements therefore persist across drag
 * steps until Clear deletes them and resets the ids. Every call changes the document, so it needs
 * an open transaction supplied by the caller.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Services.Routing.Stretch;

internal sealed class ObjectDragStretchProxyController
{
    /// <summary>
    /// Edge length of the marker cube. Both millimetre sizes are converted to Revit's internal feet
    /// before use, so 180 mm becomes about 0.59 ft.
    /// </summary>
    private const double GripSizeMm = 180d;
    private const double LineThicknessMm = 40d;
    /// <summary>
    /// Shortest bar length, already in internal feet, so that the extrusion never has zero length.
    /// </summary>
    private const double MinLineLengthFt = 0.01d;
    private const double PointTolerance = 1e-9d;
    private readonly Document _document;

    private ElementId _gripId;
    private ElementId _lineId;
    /// <summary>
    /// Cached id of a solid fill pattern. It stays invalid when none is found, and the search is
    /// retried the next time a marker is created.
    /// </summary>
    private ElementId _solidFillPatternId;

    public ObjectDragStretchProxyController(Document document)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _gripId = ElementId.InvalidElementId;
        _lineId = ElementId.InvalidElementId;
        _solidFillPatternId = ElementId.InvalidElementId;
    }

    /// <summary>
    /// The marker and the bar take the same current point, so the far end of the bar sits at the
    /// centre of the marker.
    /// </summary>
    public void DrawOrUpdate(PositionValueObject basePoint, PositionValueObject currentPoint)
    {
        ArgumentNullException.ThrowIfNull(basePoint);
        ArgumentNullException.ThrowIfNull(currentPoint);

        DrawOrUpdateGrip(currentPoint);
        DrawOrUpdateLine(basePoint, currentPoint);
    }

    /// <summary>
    /// Resetting the ids makes the next DrawOrUpdate create fresh elements instead of looking up
    /// deleted ones.
    /// </summary>
    public void Clear()
    {
        DeleteElement(_lineId);
        _lineId = ElementId.InvalidElementId;

        DeleteElement(_gripId);
        _gripId = ElementId.InvalidElementId;
    }

    private void DrawOrUpdateGrip(PositionValueObject currentPoint)
    {
        var gripEnd = GeometryConverter.ToXYZ(currentPoint);
        var gripGeometry = BuildGripGeometry(gripEnd);

        // Overrides are applied only when the element is created; later updates keep the overrides
        // already set on it.
        if (_gripId == ElementId.InvalidElementId)
        {
            var gripShape = DirectShape.CreateElement(_document, new ElementId(BuiltInCategory.OST_GenericModel));
            gripShape.SetShape(gripGeometry);
            _gripId = gripShape.Id;

            ApplyGripOverrides(_gripId);
            return;
        }

        if (_document.GetElement(_gripId) is DirectShape gripShape2)
        {
            gripShape2.SetShape(gripGeometry);
        }
    }

    private void DrawOrUpdateLine(PositionValueObject basePoint, PositionValueObject currentPoint)
    {
        var start = GeometryConverter.ToXYZ(basePoint);
        var end = GeometryConverter.ToXYZ(currentPoint);

        // Coincident points are pushed 0.01 ft apart along X so that a bar can still be built.
        if (start.DistanceTo(end) < PointTolerance)
        {
            end = start + XYZ.BasisX * MinLineLengthFt;
        }

        var geometry = BuildLineGeometry(start, end);

        if (_lineId == ElementId.InvalidElementId)
        {
            var ds = DirectShape.CreateElement(_document, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.SetShape(geometry);
            _lineId = ds.Id;

            ApplyLineOverrides(_lineId);
            return;
        }

        if (_document.GetElement(_lineId) is DirectShape shape)
        {
            shape.SetShape(geometry);
        }
    }

    /// <summary>
    /// Builds a square profile centred on start and perpendicular to the bar direction, then
    /// extrudes it along that direction by the full length, so the solid reaches end. A length
    /// under the minimum is replaced by 0.01 ft along X wherever end lies: a 0.005 ft drag draws a
    /// 0.01 ft bar pointing along X.
    /// </summary>
    private IList<GeometryObject> BuildLineGeometry(XYZ start, XYZ end)
    {
        var delta = end - start;
        var length = delta.GetLength();
        if (length < MinLineLengthFt)
        {
            delta = XYZ.BasisX * MinLineLengthFt;
            length = MinLineLengthFt;
        }

        var axis = delta.Normalize();
        // The reference axis must not lie close to the bar direction, or the cross product would
        // vanish. A nearly vertical bar (absolute cosine above 0.9) therefore uses X, and any
        // other bar uses Z.
        var reference = Math.Abs(axis.DotProduct(XYZ.BasisZ)) > 0.9d ? XYZ.BasisX : XYZ.BasisZ;
        var side = axis.CrossProduct(reference);
        if (side.GetLength() < PointTolerance)
        {
            side = axis.CrossProduct(XYZ.BasisY);
        }

        side = side.Normalize();
        // side and up are unit vectors perpendicular to the axis and to each other, which keeps
        // the profile square.
        var up = axis.CrossProduct(side).Normalize();

        // 40 mm is about 0.131 ft, so each corner sits about 0.066 ft from start along both side
        // and up.
        var halfThickness = UnitUtils.ConvertToInternalUnits(LineThicknessMm, UnitTypeId.Millimeters) * 0.5d;
        var a = start + side * halfThickness + up * halfThickness;
        var b = start - side * halfThickness + up * halfThickness;
        var c = start - side * halfThickness - up * halfThickness;
        var d = start + side * halfThickness - up * halfThickness;

        var loop = new CurveLoop();
        loop.Append(Line.CreateBound(a, b));
        loop.Append(Line.CreateBound(b, c));
        loop.Append(Line.CreateBound(c, d));
        loop.Append(Line.CreateBound(d, a));

        var profiles = new List<CurveLoop> { loop };
        var solid = GeometryCreationUtilities.CreateExtrusionGeometry(profiles, axis, length);
        return new List<GeometryObject> { solid };
    }

    /// <summary>
    /// The square lies half a size below the centre and is extruded upward by one full size, so the
    /// result is an axis-aligned cube centred on the point.
    /// </summary>
    private IList<GeometryObject> BuildGripGeometry(XYZ center)
    {
        var sizeFt = UnitUtils.ConvertToInternalUnits(GripSizeMm, UnitTypeId.Millimeters);
        var half = sizeFt * 0.5d;

        var p1 = new XYZ(center.X - half, center.Y - half, center.Z - half);
        var p2 = new XYZ(center.X + half, center.Y - half, center.Z - half);
        var p3 = new XYZ(center.X + half, center.Y + half, center.Z - half);
        var p4 = new XYZ(center.X - half, center.Y + half, center.Z - half);

        var loop = new CurveLoop();
        loop.Append(Line.CreateBound(p1, p2));
        loop.Append(Line.CreateBound(p2, p3));
        loop.Append(Line.CreateBound(p3, p4));
        loop.Append(Line.CreateBound(p4, p1));

        var profiles = new List<CurveLoop> { loop };
        var solid = GeometryCreationUtilities.CreateExtrusionGeometry(profiles, XYZ.BasisZ, sizeFt);

        return new List<GeometryObject> { solid };
    }

    /// <summary>
    /// Ids that are invalid or no longer resolve are skipped, and any error from Delete is
    /// swallowed, so Clear always goes on to reset both ids.
    /// </summary>
    private void DeleteElement(ElementId elementId)
    {
        if (elementId == ElementId.InvalidElementId || _document.GetElement(elementId) is null)
        {
            return;
        }

        try
        {
            _document.Delete(elementId);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Gives the marker a 45 percent transparent surface, filled with the accent colour when a
    /// solid fill pattern exists, and weight 6 edges in both projection and cut. The overrides are
    /// set on the active view only.
    /// </summary>
    private void ApplyGripOverrides(ElementId elementId)
    {
        var overrides = new OverrideGraphicSettings();
        var accentColor = new Color(0, 120, 255);

        if (_solidFillPatternId == ElementId.InvalidElementId)
        {
            _solidFillPatternId = GetSolidFillPatternId();
        }

        if (_solidFillPatternId != ElementId.InvalidElementId)
        {
            overrides.SetSurfaceForegroundPatternId(_solidFillPatternId);
            overrides.SetSurfaceForegroundPatternColor(accentColor);
        }

        overrides.SetSurfaceTransparency(45);
        overrides.SetProjectionLineColor(accentColor);
        overrides.SetProjectionLineWeight(6);
        overrides.SetCutLineColor(accentColor);
        overrides.SetCutLineWeight(6);

        _document.ActiveView.SetElementOverrides(elementId, overrides);
    }

    /// <summary>
    /// The bar gets only weight 8 edges in the accent colour and no surface fill.
    /// </summary>
    private void ApplyLineOverrides(ElementId elementId)
    {
        var overrides = new OverrideGraphicSettings();
        var accentColor = new Color(0, 120, 255);

        overrides.SetProjectionLineColor(accentColor);
        overrides.SetProjectionLineWeight(8);
        overrides.SetCutLineColor(accentColor);
        overrides.SetCutLineWeight(8);

        _document.ActiveView.SetElementOverrides(elementId, overrides);
    }

    /// <summary>
    /// Returns the first fill pattern that reports solid fill; an error while collecting, or no
    /// match, gives the invalid id.
    /// </summary>
    private ElementId GetSolidFillPatternId()
    {
        try
        {
            var collector = new FilteredElementCollector(_document).OfClass(typeof(FillPatternElement));
            foreach (var element in collector)
            {
                if (element is not FillPatternElement fillPatternElement)
                {
                    continue;
                }

                var pattern = fillPatternElement.GetFillPattern();
                if (pattern is not null && pattern.IsSolidFill)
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
}
