/*
 * Selection filter that accepts a support only if it passes the shape-code support filter and its
 * axis-aligned bounding box intersects at least one of the scope boxes given at construction. Any
 * non-null reference is accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using ObteRo.Domain.Geometry;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Infrastructure.Support;

internal sealed class ScopedSupportSelectionFilter : ISelectionFilter
{
    /// <summary>
    /// One shape-code filter is shared by all instances, since it holds no per-scope state.
    /// </summary>
    private static readonly SupportSelectionFilter ShapeCodeFilter = new SupportSelectionFilter();

    private readonly IReadOnlyList<AxisAlignedBoundingBoxValueObject> _scopeBoundingBoxes;

    public ScopedSupportSelectionFilter(
        IReadOnlyList<AxisAlignedBoundingBoxValueObject> scopeBoundingBoxes)
    {
        ArgumentNullException.ThrowIfNull(scopeBoundingBoxes);

        _scopeBoundingBoxes = scopeBoundingBoxes;
    }

    public bool AllowElement(Element element)
    {
        // The cheaper shape-code check runs first, so bounding boxes are computed only for
        // candidate supports.
        if (!ShapeCodeFilter.AllowElement(element))
        {
            return false;
        }

        AxisAlignedBoundingBoxValueObject? supportBoundingBox =
            ElementBoundingBoxHelper.TryGetAxisAlignedBoundingBox(element);

        // An element whose bounding box cannot be obtained is rejected rather than treated as in
        // scope.
        if (supportBoundingBox is null)
        {
            return false;
        }

        // With an empty scope list, Any returns false and every element is rejected.
        return _scopeBoundingBoxes.Any(supportBoundingBox.Intersects);
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        return reference is not null;
    }
}
