/*
 * Records the guideline elements created in a Revit document so they can all be deleted together,
 * while subclasses decide how each single guideline is drawn. A subclass builds the Revit element
 * and then calls RegisterGuideline, which stores the element id and a domain entity in two
 * parallel lists. CreateOrthogonalGuidelines asks the subclass for six guidelines from one base
 * point, one along each positive and negative world axis. ClearAll deletes whichever recorded ids
 * still resolve to an element and then empties both lists.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using DomainGuidelineEntity = ObteRo.Domain.Guideline.GuidelineEntity;
using ObteRo.Domain.Guideline;
using ObteRo.Infrastructure.Converters;

namespace ObteRo.Infrastructure.Guideline;

public abstract class CreateRouteGuidelinePortBase : ICreateRouteGuidelinePort
{
    protected const double GuidelineDistance = 1000;

    /// <summary>
    /// Filled only by RegisterGuideline, in the same order as _guidelineIds, and emptied together
    /// with it in ClearAll.
    /// </summary>
    private readonly List<DomainGuidelineEntity> _entities = [];
    private readonly List<ElementId> _guidelineIds = [];

    protected CreateRouteGuidelinePortBase(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        Document = document;
    }

    public IReadOnlyList<DomainGuidelineEntity> CreateOrthogonalGuidelines(PositionValueObject basePoint)
    {
        ArgumentNullException.ThrowIfNull(basePoint);

        var guidelines = new List<DomainGuidelineEntity>();

        // The plane normal in each pair is ignored here, because only the line direction goes to
        // the subclass; the result holds six entities in the order +X, -X, +Y, -Y, +Z, -Z.
        foreach (var (lineDirection, _) in GetOrthogonalGuidelineConfigurations())
        {
            guidelines.Add(CreateDirectionalGuideline(basePoint, lineDirection));
        }

        return guidelines.AsReadOnly();
    }

    public abstract DomainGuidelineEntity CreateNormalGuideline(PositionValueObject origin, DirectionValueObject direction);

    public abstract DomainGuidelineEntity CreateDirectionalGuideline(PositionValueObject basePoint, DirectionValueObject lineDirection);

    public void ClearAll()
    {
        if (_guidelineIds.Count > 0)
        {
            var idsToDelete = new List<ElementId>();
            // Invalid ids and ids whose element no longer exists, for example one deleted
            // elsewhere, are filtered out so that Delete only receives live elements.
            idsToDelete.AddRange(_guidelineIds.Where(id => id != ElementId.InvalidElementId && Document.GetElement(id) != null));

            if (idsToDelete.Count > 0)
            {
                Document.Delete(idsToDelete);
            }
        }

        // Both lists are cleared even when nothing was deleted, so a second ClearAll call finds
        // nothing to delete.
        _guidelineIds.Clear();
        _entities.Clear();
    }

    protected Document Document { get; }

    /// <summary>
    /// Subclasses must call this after creating the element, or ClearAll will never delete it.
    /// </summary>
    protected DomainGuidelineEntity RegisterGuideline(ElementId guidelineId, PositionValueObject origin, DirectionValueObject direction)
    {
        var entity = new DomainGuidelineEntity(guidelineId.ToElementIdValueObject(), origin, direction);
        _entities.Add(entity);
        _guidelineIds.Add(guidelineId);
        return entity;
    }

    /// <summary>
    /// Each negated direction shares the plane normal of its positive axis, and every normal is
    /// perpendicular to its line direction.
    /// </summary>
    private static IReadOnlyList<(DirectionValueObject LineDirection, DirectionValueObject PlaneNormal)> GetOrthogonalGuidelineConfigurations()
    {
        DirectionValueObject dirX = new(1, 0, 0);
        DirectionValueObject dirY = new(0, 1, 0);
        DirectionValueObject dirZ = new(0, 0, 1);

        return
        [
            (dirX, dirY),
            (dirX.Negate(), dirY),
            (dirY, dirZ),
            (dirY.Negate(), dirZ),
            (dirZ, dirX),
            (dirZ.Negate(), dirX)
        ];
    }
}
