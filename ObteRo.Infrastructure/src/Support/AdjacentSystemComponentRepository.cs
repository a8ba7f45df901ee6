/*
 * Finds the cable tray fitting family instances whose Revit bounding boxes meet a given
 * axis-aligned box, leaving out the caller's excluded ids. The box is widened by a tiny margin and
 * handed to a FilteredElementCollector. The collector narrows by class, then category, then
 * bounding-box intersection. The ids that remain are returned in collector order. The only state
 * held is the Revit document passed in at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Converters;

namespace ObteRo.Infrastructure.Support;

public sealed class AdjacentSystemComponentRepository : IAdjacentSystemComponentRepository
{
    private readonly Document _document;

    public AdjacentSystemComponentRepository(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);

        _document = document;
    }

    public IReadOnlyList<ElementIdValueObject> FindComponentsInBoundingBox(
        AxisAlignedBoundingBoxValueObject boundingBox,
        IReadOnlyCollection<ElementIdValueObject> excludedComponentIds)
    {
        ArgumentNullException.ThrowIfNull(boundingBox);
        ArgumentNullException.ThrowIfNull(excludedComponentIds);

        // Excluded ids are copied into a hash set so that each candidate check is a constant-time
        // lookup; duplicate ids in the input collapse to one entry.
        HashSet<ElementIdValueObject> excludedComponentSet = new HashSet<ElementIdValueObject>();
        foreach (ElementIdValueObject excludedComponentId in excludedComponentIds)
        {
            excludedComponentSet.Add(excludedComponentId);
        }

        // Margin in Revit internal length units, added on every side so that fittings whose boxes
        // sit right at the box faces are still caught despite floating-point rounding.
        const double margin = 0.000001;

        Outline outline = new Outline(
            new XYZ(boundingBox.Min.X - margin, boundingBox.Min.Y - margin, boundingBox.Min.Z - margin),
            new XYZ(boundingBox.Max.X + margin, boundingBox.Max.Y + margin, boundingBox.Max.Z + margin));

        BoundingBoxIntersectsFilter outlineFilter = new BoundingBoxIntersectsFilter(outline);

        // The quick class and category filters run before the bounding-box filter, so only cable
        // tray fitting instances are tested against the outline.
        FilteredElementCollector collector = new FilteredElementCollector(_document)
            .OfClass(typeof(FamilyInstance))
            .OfCategory(BuiltInCategory.OST_CableTrayFitting)
            .WherePasses(outlineFilter);

        List<ElementIdValueObject> candidateIds = new List<ElementIdValueObject>();

        foreach (FamilyInstance elementInstance in collector.Cast<FamilyInstance>())
        {
            ElementIdValueObject candidateId = RevitTypeConverter.ToElementIdValueObject(elementInstance.Id);

            // Matching depends on ElementIdValueObject equality and hashing, because the set
            // compares converted value objects rather than Revit ElementIds.
            if (excludedComponentSet.Contains(candidateId))
            {
                continue;
            }

            candidateIds.Add(candidateId);
        }

        // Returns an empty list when no fitting lies in the box or every hit was excluded.
        return candidateIds;
    }
}
