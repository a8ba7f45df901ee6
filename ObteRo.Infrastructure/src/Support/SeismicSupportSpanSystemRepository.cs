/*
 * Finds the supports around a busduct system. Starting from the selected busduct, the collector
 * returns the system's ordered components, and their bounding boxes are merged into one system
 * box. Generic-model family instances whose boxes intersect that box become support candidates. A
 * candidate is kept only if it has a resolvable shape and its own bounding box. It is then split
 * into one entry per adjacency group of the components it touches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Infrastructure.Support;

public sealed class SeismicSupportSpanSystemRepository : ISupportSpanSystemRepository
{
    private readonly Document _document;
    private readonly SeismicSupportSystemComponentCollector _componentCollector;
    private readonly SupportComponentGroupingDomainService _groupingDomainService;

    public SeismicSupportSpanSystemRepository(
        Document document,
        ConnectorRepository connectorRepository,
        SupportComponentGroupingDomainService groupingDomainService)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(connectorRepository);
        ArgumentNullException.ThrowIfNull(groupingDomainService);

        _document = document;
        // The collector is built from the same document that is later queried for supports, so
        // components and supports come from one model.
        _componentCollector = new SeismicSupportSystemComponentCollector(document, connectorRepository);
        _groupingDomainService = groupingDomainService;
    }

    public SupportSpanSystemValueObject GetSupportSpanSystem(ElementIdValueObject selectedBusductId)
    {
        ArgumentNullException.ThrowIfNull(selectedBusductId);

        var components = _componentCollector.CollectOrderedComponents(selectedBusductId);
        // When merging yields no box, the support search is skipped and the system carries an
        // empty support list.
        var systemBoundingBox = AxisAlignedBoundingBoxValueObject.TryMerge(
            components.Select(c => c.GetEffectiveBoundingBox()));

        var supports = systemBoundingBox is not null
            ? BuildSupports(systemBoundingBox, components)
            : [];

        return new SupportSpanSystemValueObject(components, supports);
    }

    private List<SupportSpanSupportValueObject> BuildSupports(
        AxisAlignedBoundingBoxValueObject systemBoundingBox,
        IReadOnlyList<SupportSpanSystemComponentValueObject> components)
    {
        var supports = new List<SupportSpanSupportValueObject>();
        // The outline is widened by 1e-6 on every side so supports that only touch the system box
        // are still caught; for example, Max.X 10.0 becomes 10.000001.
        const double eps = 1e-6;
        var outline = new Outline(
            new XYZ(
                systemBoundingBox.Min.X - eps,
                systemBoundingBox.Min.Y - eps,
                systemBoundingBox.Min.Z - eps),
            new XYZ(
                systemBoundingBox.Max.X + eps,
                systemBoundingBox.Max.Y + eps,
                systemBoundingBox.Max.Z + eps));

        // This is only a coarse box test against the whole system; the per-support grouping below
        // decides how each match is recorded.
        foreach (var instance in new FilteredElementCollector(_document)
                     .OfClass(typeof(FamilyInstance))
                     .OfCategory(BuiltInCategory.OST_GenericModel)
                     .WherePasses(new BoundingBoxIntersectsFilter(outline))
                     .Cast<FamilyInstance>())
        {
            var supportShape = ResolveSupportShape(instance);
            if (supportShape is null) continue;
            var supportBoundingBox = ElementBoundingBoxHelper.TryGetAxisAlignedBoundingBox(instance);
            if (supportBoundingBox is null) continue;

            var elementId = RevitTypeConverter.ToElementIdValueObject(instance.Id);

            var groups = _groupingDomainService
                .GroupIntersectingComponentsByAdjacency(
                    supportBoundingBox,
                    components);

            // With zero or one group, the support's full box is kept. With two or more groups, the
            // support spans separate component groups, so one entry is added per group, each
            // clipped to that group's box and sharing the same element id.
            if (groups.Count <= 1)
            {
                supports.Add(new SupportSpanSupportValueObject(elementId, supportShape, supportBoundingBox));
            }
            else
            {
                foreach (var segmentBoundingBox in groups)
                {
                    var clippedBoundingBox = supportBoundingBox.TryIntersect(segmentBoundingBox);
                    supports.Add(new SupportSpanSupportValueObject(elementId, supportShape, clippedBoundingBox));
                }
            }
        }

        return supports;
    }

    /// <summary>
    /// The shape comes from the instance's shape-code type text; a null result makes the caller
    /// skip the instance.
    /// </summary>
    private static SupportShapeValueObject? ResolveSupportShape(FamilyInstance instance)
        => SupportShapeValueObject.TryCreate(SupportParameterMapper.GetShapeCodeTypeText(instance));
}
