/*
 * Builds preview geometry as DirectShape elements in the generic model category, each styled in
 * the active view with a translucent gray override. Three kinds are produced: solid copies of
 * source elements shifted by a translation, same-place copies of an earlier preview that is then
 * deleted, and a point path drawn as square-section bars. Copying takes each element's solids,
 * descending into instances, and falls back to an extruded bounding box when no solid is found.
 * Each result is a PreviewGroupInfo with an invalid group id plus the created shape ids, which
 * DeletePreviewElements later removes. No transaction is opened here, so callers must already hold
 * one.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Face;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Infrastructure.Routing;

internal sealed class DisplayOnlyPreviewDirectShapeService
{
    /// <summary>
    /// This is the full side of each path bar's square cross-section; it is halved before use in
    /// BuildDisplayOnlySegmentGeometry.
    /// </summary>
    private const double DisplayOnlyPreviewThicknessMm = 180.0;

    private readonly Document _document;

    public DisplayOnlyPreviewDirectShapeService(
        Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
    }

    public PreviewGroupInfo CreateMovedOriginalGeometryPreview(
        IReadOnlyList<ElementIdValueObject> sourceElementIds,
        DirectionValueObject moveDirection)
    {
        ArgumentNullException.ThrowIfNull(sourceElementIds);
        ArgumentNullException.ThrowIfNull(moveDirection);

        // When there are no ids or the vector is zero, an empty group is returned and nothing is
        // created.
        if (sourceElementIds.Count == 0 || moveDirection.IsZero())
        {
            return new PreviewGroupInfo(
                ElementId.InvalidElementId,
                new HashSet<ElementId>());
        }

        // The direction's components are used as the translation vector as they stand, so its
        // length sets the move distance, not just its heading.
        var moveTransform = Transform.CreateTranslation(new XYZ(
            moveDirection.X,
            moveDirection.Y,
            moveDirection.Z));

        var sourceIds = new List<ElementId>();
        foreach (var sourceElementId in sourceElementIds)
        {
            sourceIds.Add(new ElementId(sourceElementId.Value));
        }

        return CreateGeometryCopies(sourceIds, moveTransform);
    }

    /// <summary>
    /// Copies each element of the temporary preview into new display-only shapes at the same place.
    /// The temporary elements are then deleted in finally, so they are removed even if copying
    /// throws.
    /// </summary>
    public PreviewGroupInfo CopyTemporaryPreviewToDisplayOnly(
        PreviewGroupInfo temporaryPreview)
    {
        try
        {
            return CreateGeometryCopies(temporaryPreview.ElementIds, Transform.Identity);
        }
        finally
        {
            DeletePreviewElements(temporaryPreview);
        }
    }

    public PreviewGroupInfo CreatePathPreview(
        IReadOnlyList<PositionValueObject> points)
    {
        ArgumentNullException.ThrowIfNull(points);

        // Consecutive near-equal points are merged first. For example, (0,0,0), (0,0,0.0005),
        // (5,0,0) becomes two points and one bar, while a single remaining point gives an empty
        // group.
        var effectivePoints = CreateEffectivePath(points);
        if (effectivePoints.Count < 2)
        {
            return new PreviewGroupInfo(ElementId.InvalidElementId, new HashSet<ElementId>());
        }

        var elementIds = new HashSet<ElementId>();
        for (var index = 1; index < effectivePoints.Count; index++)
        {
            var start = effectivePoints[index - 1];
            var end = effectivePoints[index];
            if (ArePositionsEqual(start, end))
            {
                continue;
            }

            // A segment whose shape cannot be built is left out, and the rest of the path is still
            // drawn.
            var elementId = CreateDisplayOnlySegment(start, end);
            if (elementId != ElementId.InvalidElementId)
            {
                elementIds.Add(elementId);
            }
        }

        return new PreviewGroupInfo(
            ElementId.InvalidElementId,
            elementIds);
    }

    public void DeletePreviewElements(PreviewGroupInfo preview)
    {
        // DeletePreviewElement skips invalid or already deleted ids, so the same preview can be
        // passed here more than once.
        DeletePreviewElement(preview.GroupId);
        foreach (var elementId in preview.ElementIds)
        {
            DeletePreviewElement(elementId);
        }
    }

    private PreviewGroupInfo CreateGeometryCopies(
        IEnumerable<ElementId> sourceElementIds,
        Transform transform)
    {
        var elementIds = new HashSet<ElementId>();

        // Missing source elements are skipped, so the result can hold fewer shapes than there were
        // sources.
        foreach (var sourceElementId in sourceElementIds)
        {
            var sourceElement = _document.GetElement(sourceElementId);
            if (sourceElement == null)
            {
                continue;
            }

            var geometry = BuildMovedOriginalElementGeometry(sourceElement, transform);
            var directShapeId = CreateDisplayOnlyDirectShape(geometry);
            if (directShapeId != ElementId.InvalidElementId)
            {
                elementIds.Add(directShapeId);
            }
        }

        return new PreviewGroupInfo(
            ElementId.InvalidElementId,
            elementIds);
    }

    private ElementId CreateDisplayOnlyDirectShape(IList<GeometryObject> geometry)
    {
        // Empty geometry means no element is created at all.
        if (geometry.Count == 0)
        {
            return ElementId.InvalidElementId;
        }

        DirectShape? directShape = null;

        try
        {
            // Each preview item is its own DirectShape, and it is styled in the active view right
            // after SetShape.
            directShape = DirectShape.CreateElement(
                _document,
                new ElementId(BuiltInCategory.OST_GenericModel));

            directShape.SetShape(geometry);
            ApplyDisplayOnlyPreviewOverrides(directShape.Id);

            return directShape.Id;
        }
        catch
        {
            // A shape created before a failure is deleted, so no half-built element stays in the
            // document and the caller only sees InvalidElementId.
            if (directShape != null)
            {
                DeletePreviewElement(directShape.Id);
            }

            return ElementId.InvalidElementId;
        }
    }

    private void DeletePreviewElement(ElementId elementId)
    {
        // Invalid ids and elements that are already gone are ignored, and delete errors are
        // swallowed, so a bulk cleanup carries on past a failed delete.
        if (elementId == ElementId.InvalidElementId || _document.GetElement(elementId) == null)
        {
            return;
        }

        try
        {
            _document.Delete(elementId);
        }
        catch
        {
        }
    }

    private IList<GeometryObject> BuildMovedOriginalElementGeometry(
        Element sourceElement,
        Transform moveTransform)
    {
        var geometryObjects = new List<GeometryObject>();
        // Fine detail, with invisible objects and references left out, yields the visible solids
        // only.
        var options = new Options
        {
            ComputeReferences = false,
            DetailLevel = ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = false
        };

        var sourceGeometry = sourceElement.get_Geometry(options);
        if (sourceGeometry != null)
        {
            CollectMovedSolidGeometry(sourceGeometry, moveTransform, geometryObjects);
        }

        // When no usable solid came out, for instance an element made only of curves or whose
        // solids failed to transform, a box solid built from the bounding box is used instead.
        if (geometryObjects.Count == 0)
        {
            var bounded = CreateMovedBoundingBoxSolid(sourceElement, moveTransform);
            if (bounded != null)
            {
                geometryObjects.Add(bounded);
            }
        }

        return geometryObjects;
    }

    private void CollectMovedSolidGeometry(
        GeometryElement geometryElement,
        Transform transform,
        List<GeometryObject> geometryObjects)
    {
        foreach (var geometryObject in geometryElement)
        {
            // Symbol geometry is in the instance's own coordinates. Multiplying the outer
            // transform by the instance transform applies the instance placement first and the
            // move after it, and this composition is repeated at each nesting level.
            if (geometryObject is GeometryInstance geometryInstance)
            {
                var instanceGeometry = geometryInstance.GetSymbolGeometry();
                var nextTransform = transform.Multiply(geometryInstance.Transform);
                CollectMovedSolidGeometry(instanceGeometry, nextTransform, geometryObjects);
                continue;
            }

            // Non-solid objects, and solids with no faces or near-zero volume, are skipped before
            // any transform work.
            if (geometryObject is not Solid solid || !IsValidDisplaySolid(solid))
            {
                continue;
            }

            // A solid that fails to transform, or becomes invalid after transforming, is dropped
            // on its own while the rest are still collected.
            try
            {
                var movedSolid = SolidUtils.CreateTransformed(solid, transform);
                if (IsValidDisplaySolid(movedSolid))
                {
                    geometryObjects.Add(movedSolid);
                }
            }
            catch
            {
            }
        }
    }

    private static bool IsValidDisplaySolid(Solid solid)
    {
        try
        {
            // A solid counts only if it has at least one face and an absolute volume above 1e-9.
            // Any exception while reading these also counts as invalid.
            return solid.Faces.Size > 0 && Math.Abs(solid.Volume) > 0.000000001;
        }
        catch
        {
            return false;
        }
    }

    private Solid? CreateMovedBoundingBoxSolid(
        Element sourceElement,
        Transform moveTransform)
    {
        // The active view's box is preferred; the model box is used when the view gives none.
        var bbox = sourceElement.get_BoundingBox(_document.ActiveView)
            ?? sourceElement.get_BoundingBox(null);
        if (bbox == null)
        {
            return null;
        }

        var min = bbox.Min;
        var max = bbox.Max;
        var bboxTransform = bbox.Transform;

        // Corners are taken in box space, then mapped through the box transform and the move. p0
        // to p3 form the bottom rectangle at min Z, and the vector from p0 to the min X, min Y,
        // max Z corner gives the extrusion direction and height.
        var p0 = TransformBoundingBoxPoint(
            bboxTransform,
            moveTransform,
            min.X,
            min.Y,
            min.Z);
        var p1 = TransformBoundingBoxPoint(
            bboxTransform,
            moveTransform,
            max.X,
            min.Y,
            min.Z);
        var p2 = TransformBoundingBoxPoint(
            bboxTransform,
            moveTransform,
            max.X,
            max.Y,
            min.Z);
        var p3 = TransformBoundingBoxPoint(
            bboxTransform,
            moveTransform,
            min.X,
            max.Y,
            min.Z);
        var extrusionDirection = TransformBoundingBoxPoint(
            bboxTransform,
            moveTransform,
            min.X,
            min.Y,
            max.Z) - p0;

        var height = extrusionDirection.GetLength();
        // A flat or degenerate box gives no solid; for example, a box with equal min and max Z has
        // height 0 and is refused.
        if (height < 0.000000001
            || p0.DistanceTo(p1) < 0.000000001
            || p1.DistanceTo(p2) < 0.000000001)
        {
            return null;
        }

        var curveLoop = new CurveLoop();
        curveLoop.Append(Line.CreateBound(p0, p1));
        curveLoop.Append(Line.CreateBound(p1, p2));
        curveLoop.Append(Line.CreateBound(p2, p3));
        curveLoop.Append(Line.CreateBound(p3, p0));

        try
        {
            // If the extrusion fails, null is returned and the element ends up without a preview
            // shape.
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                new[] { curveLoop },
                extrusionDirection.Normalize(),
                height);
        }
        catch
        {
            return null;
        }
    }

    private static XYZ TransformBoundingBoxPoint(
        Transform boxTransform,
        Transform moveTransform,
        double x,
        double y,
        double z)
    {
        return moveTransform.OfPoint(boxTransform.OfPoint(new XYZ(x, y, z)));
    }

    private ElementId CreateDisplayOnlySegment(
        PositionValueObject start,
        PositionValueObject end)
    {
        var geometry = BuildDisplayOnlySegmentGeometry(
            GeometryConverter.ToXYZ(start),
            GeometryConverter.ToXYZ(end));

        return CreateDisplayOnlyDirectShape(geometry);
    }

    private static IList<GeometryObject> BuildDisplayOnlySegmentGeometry(
        XYZ start,
        XYZ end)
    {
        var direction = end - start;
        var length = direction.GetLength();

        if (length < 0.000000001)
        {
            return new List<GeometryObject>();
        }

        var normalized = direction.Normalize();
        // The helper must not be nearly parallel to the segment, or the cross product collapses. A
        // vertical segment (0,0,1) has dot 1, above 0.9, so X is used, giving axis (0,1,0) and
        // side (-1,0,0).
        var helper = Math.Abs(normalized.DotProduct(XYZ.BasisZ)) > 0.9
            ? XYZ.BasisX
            : XYZ.BasisZ;

        var axis = normalized.CrossProduct(helper);
        if (axis.GetLength() < 0.000000001)
        {
            axis = normalized.CrossProduct(XYZ.BasisY);
        }

        axis = axis.Normalize();
        var side = normalized.CrossProduct(axis).Normalize();

        // 180 mm converts to about 0.59 ft, Revit's internal length unit, which is halved to about
        // 0.295 ft.
        var halfThicknessFt = UnitUtils.ConvertToInternalUnits(
            DisplayOnlyPreviewThicknessMm,
            UnitTypeId.Millimeters) / 2.0;

        // The four corners form a square centred on the start point and perpendicular to the
        // segment. Extruding that square along the direction by the segment length makes a bar
        // that ends at the end point.
        var p0 = start + (axis * halfThicknessFt) + (side * halfThicknessFt);
        var p1 = start - (axis * halfThicknessFt) + (side * halfThicknessFt);
        var p2 = start - (axis * halfThicknessFt) - (side * halfThicknessFt);
        var p3 = start + (axis * halfThicknessFt) - (side * halfThicknessFt);

        var curveLoop = new CurveLoop();
        curveLoop.Append(Line.CreateBound(p0, p1));
        curveLoop.Append(Line.CreateBound(p1, p2));
        curveLoop.Append(Line.CreateBound(p2, p3));
        curveLoop.Append(Line.CreateBound(p3, p0));

        var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
            new[] { curveLoop },
            normalized,
            length);

        return new List<GeometryObject> { solid };
    }

    private void ApplyDisplayOnlyPreviewOverrides(ElementId elementId)
    {
        var settings = new OverrideGraphicSettings();
        var grayColor = new Color(140, 140, 140);
        // Solid fill is applied only when the document has a solid fill pattern; transparency and
        // gray line colours and weights apply either way.
        var solidFillPatternId = GetSolidFillPatternId();

        if (solidFillPatternId != ElementId.InvalidElementId)
        {
            settings.SetSurfaceForegroundPatternId(solidFillPatternId);
            settings.SetSurfaceForegroundPatternColor(grayColor);
        }

        settings.SetSurfaceTransparency(55);
        settings.SetProjectionLineColor(grayColor);
        settings.SetProjectionLineWeight(4);
        settings.SetCutLineColor(grayColor);
        settings.SetCutLineWeight(4);

        // Overrides are set on the active view only, so other views show the shape without this
        // styling.
        _document.ActiveView.SetElementOverrides(elementId, settings);
    }

    private ElementId GetSolidFillPatternId()
    {
        var collector = new FilteredElementCollector(_document)
            .OfClass(typeof(FillPatternElement));

        // The first solid fill pattern found in the collector is the one used.
        foreach (FillPatternElement candidate in collector)
        {
            var fillPattern = candidate.GetFillPattern();
            if (fillPattern != null && fillPattern.IsSolidFill)
            {
                return candidate.Id;
            }
        }

        return ElementId.InvalidElementId;
    }

    private static List<PositionValueObject> CreateEffectivePath(
        IReadOnlyList<PositionValueObject> points)
    {
        var result = new List<PositionValueObject>();

        foreach (var point in points)
        {
            // Each point is compared only with the last kept point, so only consecutive repeats
            // are removed; a later return to an earlier position is kept.
            if (result.Count == 0 || !ArePositionsEqual(result[result.Count - 1], point))
            {
                result.Add(point);
            }
        }

        return result;
    }

    private static bool ArePositionsEqual(
        PositionValueObject a,
        PositionValueObject b)
    {
        // Each axis is compared independently against a 0.001 tolerance in the value object's
        // units.
        return Math.Abs(a.X - b.X) < 0.001 &&
               Math.Abs(a.Y - b.Y) < 0.001 &&
               Math.Abs(a.Z - b.Z) < 0.001;
    }
}
