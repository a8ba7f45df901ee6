/*
 * Builds temporary Revit preview elements for busduct routes and gathers each result into a Revit
 * group, returned as a group id plus the member element ids. It has three entry points: a polyline
 * path between two connector components, a single busduct from a connector to a point, or a route
 * built by the routing coordination service. For a path, each leg between consecutive distinct
 * points is split into length-capped pieces, and joiners are added at bends and wherever
 * segmentation asks for one. Each placement starts from the secondary connector of the element
 * placed before it. The private helpers share one id set, and an empty set yields an invalid group
 * id.
 */
using Autodesk.Revit.DB;
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Routing;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StretchRouting;
using ObteRo.Infrastructure.Face;

namespace ObteRo.Infrastructure.Routing
{
    internal sealed class StretchRouteFamilyPreviewService
    {
        /// <summary>
        /// Passed to segmentation as the longest allowed busduct piece; by the Ft suffix and
        /// Revit's internal units it is in feet.
        /// </summary>
        private const double DefaultStretchSegmentMaxLengthFt = 9.84251968503937d;
        private readonly Document _document;
        private readonly RoutingCoordinationApplicationService _routingService;
        private readonly BusductApplicationService _busductApplicationService;
        private readonly ConnectorComponentApplicationService _connectorComponentService;

        /// <summary>
        /// Forwarded to segmentation as its allocation flag; it only affects CreateRouteFromPath,
        /// the only caller of the segmenting helper.
        /// </summary>
        public bool IsRouteAllocationEnabled { get; set; } = true;

        public StretchRouteFamilyPreviewService(
            Document document,
            RoutingCoordinationApplicationService routingService,
            BusductApplicationService busductApplicationService,
            ConnectorComponentApplicationService connectorComponentService)
        {
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(routingService);
            ArgumentNullException.ThrowIfNull(busductApplicationService);
            ArgumentNullException.ThrowIfNull(connectorComponentService);

            _document = document;
            _routingService = routingService;
            _busductApplicationService = busductApplicationService;
            _connectorComponentService = connectorComponentService;
        }

        /// <summary>
        /// The route starts at the secondary connector of the last upstream component and ends at
        /// the primary connector of the last downstream component, so both lists must be non-empty.
        /// It returns an invalid id with no elements when the path has fewer than two distinct
        /// points or nothing was placed.
        /// </summary>
        public PreviewGroupInfo CreateRouteFromPath(
            StretchPathValueObject path,
            IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
            IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents)
        {
            ArgumentNullException.ThrowIfNull(path);
            ArgumentNullException.ThrowIfNull(upstreamComponents);
            ArgumentNullException.ThrowIfNull(downstreamComponents);
            IReadOnlyList<PositionValueObject> points = path.Points;
            if (points.Count < 2)
            {
                return new PreviewGroupInfo(ElementId.InvalidElementId, []);
            }

            // Consecutive near-duplicates collapse: [A, A', B] with A' within tolerance of A
            // becomes [A, B]; a path made entirely of one point shrinks to a single point and
            // returns early.
            List<PositionValueObject> effectivePath = CreateEffectivePath(points);
            if (effectivePath.Count < 2)
            {
                return new PreviewGroupInfo(ElementId.InvalidElementId, []);
            }

            ConnectorEntity startConnector = upstreamComponents[^1].SecondaryConnector;
            ConnectorEntity endConnector = downstreamComponents[^1].PrimaryConnector;

            HashSet<ElementId> elementIds = [];
            CreateRouteSegmentsForPreview(effectivePath, startConnector, endConnector, elementIds);

            if (elementIds.Count == 0)
            {
                return new PreviewGroupInfo(ElementId.InvalidElementId, []);
            }

            ElementId groupId = CreateGroup(elementIds);
            return new PreviewGroupInfo(groupId, elementIds);
        }

        public PreviewGroupInfo CreateSimpleStretchPreview(ConnectorEntity sourceConnector, PositionValueObject endPos)
        {
            ArgumentNullException.ThrowIfNull(sourceConnector);
            ArgumentNullException.ThrowIfNull(endPos);
            // One busduct is placed straight from the connector to endPos, with no segmentation or
            // joiners, so its length is not capped here.
            RoutingBusductEntity? createdBusduct = _busductApplicationService.CreateForPreview(sourceConnector, endPos, "HD");
            if (createdBusduct == null)
            {
                return new PreviewGroupInfo(ElementId.InvalidElementId, []);
            }

            var elementIds = new HashSet<ElementId>
            {
                new(createdBusduct.Id.Value)
            };

            ElementId groupId = CreateGroup(elementIds);
            return new PreviewGroupInfo(groupId, elementIds);
        }

        public PreviewGroupInfo CreateRoutePreview(
            ConnectorEntity sourceConnector,
            PositionValueObject endPos)
        {
            ArgumentNullException.ThrowIfNull(sourceConnector);
            ArgumentNullException.ThrowIfNull(endPos);

            (IReadOnlyList<RoutingJoinerEntity> joiners, IReadOnlyList<RoutingBusductEntity> busducts) =
                _routingService.CreateRouteForPreview(sourceConnector, endPos);
            // If the service created nothing, no group is made; otherwise joiner and busduct ids
            // are merged into one set below.
            if (joiners.Count == 0 && busducts.Count == 0)
            {
                return new PreviewGroupInfo(ElementId.InvalidElementId, []);
            }

            HashSet<ElementId> elementIds = [];

            foreach (ElementId elementId in joiners.Select(joiner => new ElementId(joiner.Id.Value)))
            {
                _ = elementIds.Add(elementId);
            }

            foreach (ElementId elementId in busducts.Select(busduct => new ElementId(busduct.Id.Value)))
            {
                _ = elementIds.Add(elementId);
            }

            ElementId groupId = CreateGroup(elementIds);
            return new PreviewGroupInfo(groupId, elementIds);
        }

        /// <summary>
        /// Walks the legs of the path in order, passing a connector from one leg to the next. For
        /// [P0, P1, P2], leg one runs from startConnector toward P1; leg two first adds a joiner at
        /// P1 facing P2, then runs from that joiner to endConnector's origin.
        /// </summary>
        private void CreateRouteSegmentsForPreview(
            List<PositionValueObject> effectivePath,
            ConnectorEntity startConnector,
            ConnectorEntity endConnector,
            HashSet<ElementId> elementIds)
        {
            ConnectorEntity? currentConnector = startConnector;
            RoutingBusductEntity? lastBusduct = null;
            for (int index = 1; index < effectivePath.Count; index++)
            {
                PositionValueObject start = effectivePath[index - 1];
                PositionValueObject end = effectivePath[index];
                bool isStart = index == 1;
                bool isLast = index == effectivePath.Count - 1;
                if (ArePositionsEqual(start, end))
                {
                    continue;
                }

                // A joiner is added only at a bend after the first leg, and only if the previous
                // leg returned a busduct; otherwise the leg continues from whatever connector was
                // last set.
                if (!isStart && lastBusduct != null)
                {
                    ConnectorEntity upstreamConnector = lastBusduct.SecondaryConnector;
                    RoutingJoinerEntity joiner = _connectorComponentService.CreateJoinerForPreview(
                        upstreamConnector,
                        start,
                        end);
                    elementIds.Add(new ElementId(joiner.Id.Value));
                    currentConnector = joiner.SecondaryConnector;
                }

                // The final leg is aimed at the end connector's origin rather than the path's last
                // point.
                PositionValueObject targetEnd = isLast ? endConnector.Origin : end;
                // A null result keeps currentConnector where it was, so the next leg starts from
                // the last connector that was placed.
                lastBusduct = PlaceSegmentWithPJForPreview(currentConnector, targetEnd, elementIds);
                if (lastBusduct != null)
                {
                    currentConnector = lastBusduct.SecondaryConnector;
                }
            }
        }

        private RoutingBusductEntity? PlaceSegmentWithPJForPreview(
            ConnectorEntity sourceConnector,
            PositionValueObject endPoint,
            HashSet<ElementId> elementIds)
        {
            // The leg is split into pieces no longer than the maximum, and each piece reports
            // whether it needs a joiner in front of it.
            IReadOnlyList<BusductSegmentValueObject> segments = BusductSegmentationDomainService.CalculateSegments(
                sourceConnector.Origin,
                endPoint,
                DefaultStretchSegmentMaxLengthFt,
                IsRouteAllocationEnabled,
                null);

            if (segments.Count == 0)
            {
                return null;
            }

            RoutingBusductEntity? lastBusduct = null;
            ConnectorEntity? currentConnector = sourceConnector;

            foreach (BusductSegmentValueObject segment in segments)
            {
                // The first piece never gets a joiner here because lastBusduct is still null;
                // later pieces get one only when RequiresPJ is set.
                if (segment.RequiresPJ && lastBusduct != null)
                {
                    ConnectorEntity upstreamConnector = lastBusduct.SecondaryConnector;
                    RoutingJoinerEntity joiner = _connectorComponentService.CreateJoinerForPreview(
                        upstreamConnector,
                        segment.Start,
                        segment.End);
                    elementIds.Add(new ElementId(joiner.Id.Value));
                    currentConnector = joiner.SecondaryConnector;
                }

                // When creation fails, lastBusduct becomes null and currentConnector stays put, so
                // the next piece starts from the earlier connector. The method returns only the
                // last attempt, which may be null even though earlier pieces were added to
                // elementIds.
                lastBusduct = _busductApplicationService.CreateForPreview(currentConnector, segment.End, "HD");
                if (lastBusduct != null)
                {
                    elementIds.Add(new ElementId(lastBusduct.Id.Value));
                    currentConnector = lastBusduct.SecondaryConnector;
                }
            }

            return lastBusduct;
        }

        private static List<PositionValueObject> CreateEffectivePath(IReadOnlyList<PositionValueObject> points)
        {
            var effectivePath = new List<PositionValueObject>();
            foreach (PositionValueObject point in points)
            {
                // Each point is compared only with the last kept point, so duplicates that are not
                // adjacent survive.
                if (effectivePath.Count == 0 || !ArePositionsEqual(effectivePath[^1], point))
                {
                    effectivePath.Add(point);
                }
            }

            return effectivePath;
        }

        /// <summary>
        /// Compares each axis on its own, within 0.001 in the coordinates' units. This is a box
        /// test, not a distance: points that differ by 0.0009 on every axis count as equal.
        /// </summary>
        private static bool ArePositionsEqual(PositionValueObject a, PositionValueObject b)
        {
            const double Tolerance = 0.001;
            return System.Math.Abs(a.X - b.X) < Tolerance &&
                   System.Math.Abs(a.Y - b.Y) < Tolerance &&
                   System.Math.Abs(a.Z - b.Z) < Tolerance;
        }

        private ElementId CreateGroup(HashSet<ElementId> elementIds)
        {
            // Revit cannot form a group from no elements, so an empty set short-circuits to an
            // invalid id.
            if (elementIds.Count == 0)
            {
                return ElementId.InvalidElementId;
            }

            // NewGroup modifies the document and, like any Revit model change, must run inside an
            // open transaction.
            var group = _document.Create.NewGroup([.. elementIds]);
            return group.Id;
        }
    }
}
