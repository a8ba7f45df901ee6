/*
 * Collects the chain of connected family instances around a selected element and turns each one
 * into a span component carrying its length, bounding box, layout flags, start and end positions
 * and connectors. The selected element's primary and secondary connectors are resolved first. The
 * traversal service then runs once from each connector, and the two results are merged into one
 * list, ordered upstream to downstream, with no duplicate ids. Each element is then built using
 * its neighbours in that list. The two public entry points differ only in how endpoints are found:
 * from connectors linked to neighbours, or from horizontal connectors ordered by distance to the
 * neighbours' positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Ceiling;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Domain.SystemComponent;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;
using ObteRo.Infrastructure.Instance;
using ObteRo.Infrastructure.SystemComponent;
using DomainComponentType = ObteRo.Domain.StructuralComponent.ComponentType;

namespace ObteRo.Infrastructure.Support;

using Connector = Autodesk.Revit.DB.Connector;

/// <summary>
/// 選択された構成部材を起点に、上流側 -> 選択要素 -> 下流側の順で構成部材を収集する。
/// </summary>
public sealed class SeismicSupportSystemComponentCollector
{
    /// <summary>
    /// Instance parameter holding the component length; GetFdLength always returns it in meters.
    /// </summary>
    private const string TotalLengthParameterName = "FD";
    /// <summary>
    /// Type parameter whose text is parsed into the domain component type.
    /// </summary>
    private const string ComponentTypeParameterName = "タイプ";
    /// <summary>
    /// Divisor used when FD is not a length-typed double, so a raw value of 2500 is read as 2.5.
    /// </summary>
    private const double MillimetersPerMeter = 1000.0;

    private readonly Document _document;
    private readonly ConnectorRepository _connectorRepository;
    /// <summary>
    /// One traversal service per collector, used for both the upstream and the downstream walk.
    /// </summary>
    private readonly SeismicSystemComponentTraversalDomainService _traversalDomainService = new();

    public SeismicSupportSystemComponentCollector(Document document, ConnectorRepository connectorRepository)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(connectorRepository);

        _document = document;
        _connectorRepository = connectorRepository;
    }

    /// <summary>
    /// Endpoints come from the connectors that link to the previous and next elements in the
    /// ordered chain.
    /// </summary>
    public IReadOnlyList<SupportSpanSystemComponentValueObject> CollectOrderedComponents(ElementIdValueObject selectedBusductId)
    {
        return CollectOrderedComponentsInternal(selectedBusductId, useHorizontalConnectorEndpoints: false);
    }

    /// <summary>
    /// Endpoints come from horizontal connectors, ordered against the neighbours' reference
    /// positions; an endpoint can be synthesized from the FD length when only one horizontal
    /// connector exists.
    /// </summary>
    public IReadOnlyList<SupportSpanSystemComponentValueObject> CollectOrderedComponentsForPlacement(ElementIdValueObject selectedBusductId)
    {
        return CollectOrderedComponentsInternal(selectedBusductId, useHorizontalConnectorEndpoints: true);
    }

    private IReadOnlyList<SupportSpanSystemComponentValueObject> CollectOrderedComponentsInternal(
        ElementIdValueObject selectedBusductId,
        bool useHorizontalConnectorEndpoints)
    {
        ArgumentNullException.ThrowIfNull(selectedBusductId);

        ElementId elementId = RevitTypeConverter.ToElementId(selectedBusductId);
        // A missing element also yields null here, so both a missing element and a non-family
        // element raise the same exception.
        var familyInstance = _document.GetElement(elementId) as FamilyInstance
            ?? throw new InvalidOperationException("選択した要素が構成部材ではありません。");

        (Connector primaryConnector, Connector secondaryConnector) = GetPrimaryAndSecondaryConnectors(familyInstance);
        // The traversal repository is always given an empty ceiling list, so neither walk sees any
        // ceiling data.
        IReadOnlyList<CeilingValueObject> ceilings = Array.Empty<CeilingValueObject>();
        // A single repository instance is shared by both traversals.
        var traversalRepository = new SeismicSystemComponentTraversalRepository(_document, ceilings);
        // The upstream walk starts from the primary connector. When the element has exactly one
        // valid connector, both walks start from that same connector.
        IReadOnlyList<SeismicSystemComponentEntity> upstream = _traversalDomainService.Traverse(
            traversalRepository.CreateStartStep(familyInstance, primaryConnector),
            traversalRepository);
        IReadOnlyList<SeismicSystemComponentEntity> downstream = _traversalDomainService.Traverse(
            traversalRepository.CreateStartStep(familyInstance, secondaryConnector),
            traversalRepository);
        // Merging drops duplicates, so an element reached by both walks appears only once.
        List<SeismicSystemComponentEntity> ordered = BuildOrderedComponents(upstream, downstream);
        return BuildComponents(ordered, useHorizontalConnectorEndpoints);
    }

    /// <summary>
    /// The upstream list is reversed and the downstream list is appended after it, skipping its
    /// first entry. Any id already added is dropped. For example, upstream [S, A, B] and downstream
    /// [S, C, D] give [B, A, S, C, D].
    /// </summary>
    private static List<SeismicSystemComponentEntity> BuildOrderedComponents(
        IReadOnlyList<SeismicSystemComponentEntity> upstream,
        IReadOnlyList<SeismicSystemComponentEntity> downstream)
    {
        var ordered = new List<SeismicSystemComponentEntity>();
        var knownIds = new HashSet<ElementIdValueObject>();

        // Walking upstream backwards puts the farthest upstream element first.
        for (int index = upstream.Count - 1; index >= 0; index--)
        {
            SeismicSystemComponentEntity entity = upstream[index];
            if (knownIds.Add(entity.ElementId))
            {
                ordered.Add(entity);
            }
        }

        // Index 0 is always skipped, whatever it holds; other repeats are caught by knownIds.
        for (int index = 1; index < downstream.Count; index++)
        {
            SeismicSystemComponentEntity entity = downstream[index];
            if (knownIds.Add(entity.ElementId))
            {
                ordered.Add(entity);
            }
        }

        return ordered;
    }

    /// <summary>
    /// Each element is paired with its neighbours in the ordered list. The first element gets no
    /// previous id or position, the last gets no next, and a single-element list gets neither.
    /// </summary>
    private List<SupportSpanSystemComponentValueObject> BuildComponents(
        IReadOnlyList<SeismicSystemComponentEntity> orderedEntities,
        bool useHorizontalConnectorEndpoints)
    {
        var components = new List<SupportSpanSystemComponentValueObject>();

        for (int index = 0; index < orderedEntities.Count; index++)
        {
            SeismicSystemComponentEntity entity = orderedEntities[index];
            ElementIdValueObject? previousId = index > 0 ? orderedEntities[index - 1].ElementId : null;
            ElementIdValueObject? nextId = index < orderedEntities.Count - 1 ? orderedEntities[index + 1].ElementId : null;
            // Neighbour positions are only consumed in horizontal-endpoint mode; neighbour ids are
            // only used in connector-link mode.
            PositionValueObject? previousReferencePosition = index > 0 ? orderedEntities[index - 1].Position : null;
            PositionValueObject? nextReferencePosition = index < orderedEntities.Count - 1 ? orderedEntities[index + 1].Position : null;
            SupportSpanSystemComponentValueObject component = BuildComponent(
                entity.ElementId,
                previousId,
                nextId,
                useHorizontalConnectorEndpoints,
                previousReferencePosition,
                nextReferencePosition);

            components.Add(component);
        }

        return components;
    }

    private SupportSpanSystemComponentValueObject BuildComponent(
        ElementIdValueObject currentId,
        ElementIdValueObject? previousId,
        ElementIdValueObject? nextId,
        bool useHorizontalConnectorEndpoints,
        PositionValueObject? previousReferencePosition,
        PositionValueObject? nextReferencePosition)
    {
        ElementId elementId = RevitTypeConverter.ToElementId(currentId);
        // The element is re-read from the document here, so an entity whose id no longer resolves
        // to a FamilyInstance aborts the whole collection.
        var instance = _document.GetElement(elementId) as FamilyInstance
            ?? throw new InvalidOperationException("構成部材を取得できませんでした。");

        // Can be null; it then feeds the fallback position and is stored on the component as null.
        AxisAlignedBoundingBoxValueObject? boundingBox = ElementBoundingBoxHelper.TryGetAxisAlignedBoundingBox(instance);
        // Throws when FD is missing, so one component without FD fails the entire list.
        double fdLength = GetFdLength(instance);
        IReadOnlyList<DirectionValueObject> connectorDirections = ConnectorRepository.GetConnectorDirections(instance);
        DomainComponentType componentType = ParseComponentType(instance);
        bool isVerticalLayout = SeismicSystemComponentEntity.IsVerticalLayoutFromDirections(connectorDirections);
        bool isHorizontalToVerticalTransition = SeismicSystemComponentEntity.IsHorizontalToVerticalTransition(
            componentType,
            connectorDirections);
        // The location point is used only when Location is a LocationPoint; otherwise only the
        // bounding box informs the fallback.
        PositionValueObject fallbackPosition = SeismicSystemComponentEntity.GetFallbackPosition(
            (instance.Location is LocationPoint) ? GeometryConverter.GetLocationPointPosition(instance) : null,
            boundingBox);
        (PositionValueObject? startPosition, PositionValueObject? endPosition) = useHorizontalConnectorEndpoints
            ? GetStartEndHorizontalConnectorPositions(
                instance,
                previousReferencePosition,
                nextReferencePosition,
                fdLength,
                fallbackPosition)
            : GetStartEndConnectorPositions(instance, previousId, nextId);
        (PositionValueObject startPos, PositionValueObject endPos) = SeismicSystemComponentEntity.GetStartEndPositions(
            startPosition,
            endPosition,
            fallbackPosition);
        // Connector snapshots are built independently of the start and end positions chosen above.
        IReadOnlyList<ConnectorEntity> connectors = BuildConnectors(instance, currentId);

        return new SupportSpanSystemComponentValueObject(
            currentId,
            fdLength,
            boundingBox,
            isVerticalLayout,
            isHorizontalToVerticalTransition,
            startPos,
            endPos,
            connectors);
    }

    /// <summary>
    /// A double parameter with a length spec is stored in internal units and converted to meters,
    /// so 10 internal units become 3.048. Any other number is treated as millimeters and divided by
    /// 1000.
    /// </summary>
    private static double GetFdLength(FamilyInstance instance)
    {
        Parameter? parameter = RevitParameterReader.GetInstanceParameter(instance, TotalLengthParameterName);
        // A parameter that exists but has no value is rejected the same way as a missing one.
        if (parameter is null || !parameter.HasValue)
        {
            throw new InvalidOperationException("構成部材のFDパラメータを取得できませんでした。");
        }

        double rawValue = RevitParameterReader.GetParameterNumber(parameter, TotalLengthParameterName);
        if (parameter.StorageType == StorageType.Double && parameter.Definition.GetDataType() == SpecTypeId.Length)
        {
            return UnitUtils.ConvertFromInternalUnits(rawValue, UnitTypeId.Meters);
        }

        return rawValue / MillimetersPerMeter;
    }

    private static DomainComponentType ParseComponentType(FamilyInstance instance)
    {
        return SeismicSystemComponentEntity.ParseComponentType(
            RevitParameterReader.GetTypeParameterText(instance, ComponentTypeParameterName));
    }

    /// <summary>
    /// The start is the connector linked to the previous element and the end is the one linked to
    /// the next. If either is missing, the first other valid connector takes its place. With no
    /// neighbours at all, the first valid connector becomes the start and the next distinct one
    /// becomes the end.
    /// </summary>
    private static (PositionValueObject? StartPosition, PositionValueObject? EndPosition) GetStartEndConnectorPositions(
        FamilyInstance instance,
        ElementIdValueObject? previousId,
        ElementIdValueObject? nextId)
    {
        Connector? startConnector = null;
        if (previousId is not null)
        {
            startConnector = FindConnectorToElement(instance, RevitTypeConverter.ToElementId(previousId));
        }

        Connector? endConnector = null;
        if (nextId is not null)
        {
            endConnector = FindConnectorToElement(instance, RevitTypeConverter.ToElementId(nextId));
        }

        // The original lookup result is kept so that the end substitution excludes whichever
        // connector ended up as the start.
        Connector? foundStartConnector = startConnector;
        startConnector ??= GetAlternativeConnector(instance, endConnector);
        // With only one valid connector, no distinct alternative exists and the end stays null.
        // Null positions are handed to GetStartEndPositions together with the fallback.
        endConnector ??= GetAlternativeConnector(instance, foundStartConnector ?? startConnector);

        return (startConnector is null ? null : GeometryConverter.ToPositionValueObject(startConnector.Origin),
                endConnector is null ? null : GeometryConverter.ToPositionValueObject(endConnector.Origin));
    }

    /// <summary>
    /// With zero horizontal connectors, both ends are null. With one, the second end is synthesized
    /// by stepping the FD length inward. With two or more, the farthest-apart pair is used. In
    /// every non-empty case, DetermineEndpointOrder picks which point is the start.
    /// </summary>
    private static (PositionValueObject? StartPosition, PositionValueObject? EndPosition) GetStartEndHorizontalConnectorPositions(
        FamilyInstance instance,
        PositionValueObject? previousReferencePosition,
        PositionValueObject? nextReferencePosition,
        double fdLength,
        PositionValueObject fallbackPosition)
    {
        IReadOnlyList<Connector> horizontalConnectors = GetHorizontalValidConnectors(instance);

        if (horizontalConnectors.Count == 0)
        {
            return (null, null);
        }

        if (horizontalConnectors.Count == 1)
        {
            Connector connector = horizontalConnectors[0];
            PositionValueObject connectorPosition = GeometryConverter.ToPositionValueObject(connector.Origin);
            PositionValueObject missingPosition = CreateMissingEndpointFromHorizontalConnector(
                connector,
                fdLength,
                fallbackPosition);

            return DetermineEndpointOrder(connectorPosition, missingPosition, previousReferencePosition, nextReferencePosition);
        }

        (Connector startConnectorSource, Connector endConnectorSource) = SelectFarthestHorizontalEndpointPair(horizontalConnectors);
        PositionValueObject startPosition = GeometryConverter.ToPositionValueObject(startConnectorSource.Origin);
        PositionValueObject endPosition = GeometryConverter.ToPositionValueObject(endConnectorSource.Origin);

        return DetermineEndpointOrder(startPosition, endPosition, previousReferencePosition, nextReferencePosition);
    }

    private static (PositionValueObject StartPosition, PositionValueObject EndPosition) DetermineEndpointOrder(
        PositionValueObject first,
        PositionValueObject second,
        PositionValueObject? previousReference,
        PositionValueObject? nextReference)
    {
        // 横用 @2 だけを見ると開始/終了側を取り違えやすいので、上流端点・下流端点が近い向きを優先する。
        if (previousReference is not null && nextReference is not null)
        {
            // The two pairings are compared by total distance. For first (0,0,0), second (10,0,0),
            // previous reference (12,0,0) and next reference (-2,0,0), keep is 24 and swap is 4,
            // so the points are swapped.
            double keepDistance = first.DistanceTo(previousReference) + second.DistanceTo(nextReference);
            double swapDistance = second.DistanceTo(previousReference) + first.DistanceTo(nextReference);

            // The 0.000001 margin keeps the given order on ties or near ties.
            return swapDistance + 0.000001 < keepDistance
                ? (second, first)
                : (first, second);
        }

        // With only an upstream reference, the point closer to it becomes the start; a tie keeps
        // the given order.
        if (previousReference is not null)
        {
            double firstDistance = first.DistanceTo(previousReference);
            double secondDistance = second.DistanceTo(previousReference);
            return firstDistance <= secondDistance ? (first, second) : (second, first);
        }

        // With only a downstream reference, the point closer to it becomes the end; a tie keeps
        // the given order.
        if (nextReference is not null)
        {
            double firstDistance = first.DistanceTo(nextReference);
            double secondDistance = second.DistanceTo(nextReference);
            return secondDistance <= firstDistance ? (first, second) : (second, first);
        }

        // 単体補正時など参照が無いケースでは既存順序へフォールバックする。
        return (first, second);
    }

    /// <summary>
    /// The list must hold at least two connectors. The first two are the initial pair, and every
    /// pair is checked with a strict greater-than, so among equally distant pairs the earliest
    /// stays. Within a pair, the connector listed earlier is returned first.
    /// </summary>
    private static (Connector StartConnector, Connector EndConnector) SelectFarthestHorizontalEndpointPair(IReadOnlyList<Connector> connectors)
    {
        Connector startConnector = connectors[0];
        Connector endConnector = connectors[1];
        double maxDistance = startConnector.Origin.DistanceTo(endConnector.Origin);

        for (int startIndex = 0; startIndex < connectors.Count - 1; startIndex++)
        {
            for (int endIndex = startIndex + 1; endIndex < connectors.Count; endIndex++)
            {
                double distance = connectors[startIndex].Origin.DistanceTo(connectors[endIndex].Origin);
                if (distance <= maxDistance)
                {
                    continue;
                }

                maxDistance = distance;
                startConnector = connectors[startIndex];
                endConnector = connectors[endIndex];
            }
        }

        return (startConnector, endConnector);
    }

    /// <summary>
    /// The enumeration order of the valid connectors is kept, which decides pair order and
    /// tie-breaking later on.
    /// </summary>
    private static IReadOnlyList<Connector> GetHorizontalValidConnectors(FamilyInstance instance)
    {
        var connectors = new List<Connector>();
        connectors.AddRange(ConnectorRepository.GetValidConnectors(instance));

        var horizontalConnectors = new List<Connector>();
        for (int index = 0; index < connectors.Count; index++)
        {
            Connector connector = connectors[index];
            if (IsHorizontalConnector(connector))
            {
                horizontalConnectors.Add(connector);
            }
        }

        return horizontalConnectors;
    }

    /// <summary>
    /// A connector counts as horizontal when its axis has any XY component, so a sloped axis such
    /// as (0.7, 0, 0.7) qualifies and only a purely vertical one like (0, 0, 1) does not. BasisX
    /// replaces a zero-length BasisZ; if both are zero, the connector is rejected.
    /// </summary>
    private static bool IsHorizontalConnector(Connector connector)
    {
        Transform coordinateSystem = connector.CoordinateSystem;
        XYZ axis = coordinateSystem.BasisZ;
        if (axis.GetLength() < 0.000000001)
        {
            axis = coordinateSystem.BasisX;
        }

        if (axis.GetLength() < 0.000000001)
        {
            return false;
        }

        var horizontalAxis = new XYZ(axis.X, axis.Y, 0);
        return horizontalAxis.GetLength() >= 0.000000001;
    }

    /// <summary>
    /// Moves from the connector by the FD length along the inward horizontal direction, keeping the
    /// connector's Z. For a connector at the origin, a fallback at (3, 4, z) and an FD of 1 m, the
    /// direction is (0.6, 0.8, 0), the length is about 3.281 ft, and the result is about (1.969,
    /// 2.625, 0).
    /// </summary>
    private static PositionValueObject CreateMissingEndpointFromHorizontalConnector(
        Connector connector,
        double fdLength,
        PositionValueObject fallbackPosition)
    {
        XYZ connectorPosition = connector.Origin;
        XYZ direction = GetInwardHorizontalDirection(connector, fallbackPosition);

        // With no usable direction or a near-zero FD, the connector's own position is returned, so
        // both endpoints coincide.
        if (direction.GetLength() < 0.000000001 || fdLength <= 0.000001)
        {
            return GeometryConverter.ToPositionValueObject(connectorPosition);
        }

        double lengthInFeet = UnitUtils.ConvertToInternalUnits(fdLength, UnitTypeId.Meters);
        return GeometryConverter.ToPositionValueObject(connectorPosition + direction.Multiply(lengthInFeet));
    }

    /// <summary>
    /// Prefers the XY vector from the connector toward the fallback position. Only when the two
    /// coincide in plan does it use the horizontal part of BasisZ, then of BasisX, and finally the
    /// zero vector.
    /// </summary>
    private static XYZ GetInwardHorizontalDirection(Connector connector, PositionValueObject fallbackPosition)
    {
        XYZ connectorPosition = connector.Origin;
        var towardFallback = new XYZ(
            fallbackPosition.X - connectorPosition.X,
            fallbackPosition.Y - connectorPosition.Y,
            0);
        if (towardFallback.GetLength() >= 0.000000001)
        {
            return towardFallback.Normalize();
        }

        Transform coordinateSystem = connector.CoordinateSystem;
        // 横用 @2 では主接続線が BasisZ / 補助軸が BasisX。
        // ここでは BasisZ の水平向きを優先し、無い場合にのみ BasisX へフォールバックする。
        var zHorizontalAxis = new XYZ(
            coordinateSystem.BasisZ.X,
            coordinateSystem.BasisZ.Y,
            0);
        if (zHorizontalAxis.GetLength() >= 0.000000001)
        {
            return zHorizontalAxis.Normalize();
        }

        var xHorizontalAxis = new XYZ(
            coordinateSystem.BasisX.X,
            coordinateSystem.BasisX.Y,
            0);
        return xHorizontalAxis.GetLength() >= 0.000000001
            ? xHorizontalAxis.Normalize()
            : XYZ.Zero;
    }

    /// <summary>
    /// Returns an empty list when the instance has no MEP connector manager or no connectors.
    /// Otherwise each valid connector is recorded with its origin, its BasisZ as the main direction
    /// and its BasisX as the secondary direction.
    /// </summary>
    private static IReadOnlyList<ConnectorEntity> BuildConnectors(FamilyInstance instance, ElementIdValueObject ownerId)
    {
        ConnectorManager? manager = instance.MEPModel?.ConnectorManager;
        if (manager?.Connectors is null || manager.Connectors.Size == 0)
        {
            return Array.Empty<ConnectorEntity>();
        }

        var connectors = new List<ConnectorEntity>();
        foreach (Connector connector in ConnectorRepository.GetValidConnectors(manager.Connectors.Cast<Connector>()))
        {
            connectors.Add(new ConnectorEntity(
                ownerId,
                connector.Id,
                GeometryConverter.ToPositionValueObject(connector.Origin),
                GeometryConverter.ToDirectionValueObject(connector.CoordinateSystem.BasisZ),
                GeometryConverter.ToDirectionValueObject(connector.CoordinateSystem.BasisX)));
        }

        return connectors;
    }

    /// <summary>
    /// Returns the first valid connector that has any reference owned by the target element.
    /// Enumeration order decides the result when several connectors link to the same element.
    /// </summary>
    private static Connector? FindConnectorToElement(FamilyInstance instance, ElementId targetId)
    {
        foreach (Connector connector in ConnectorRepository.GetValidConnectors(instance))
        {
            foreach (Connector related in connector.AllRefs.Cast<Connector>())
            {
                if (related.Owner.Id == targetId)
                {
                    return connector;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first valid connector whose id differs from the excluded one. A null exclusion
    /// returns the first valid connector, and null results when no such connector exists.
    /// </summary>
    private static Connector? GetAlternativeConnector(FamilyInstance instance, Connector? exclude)
    {
        foreach (Connector connector in ConnectorRepository.GetValidConnectors(instance))
        {
            if (exclude is null || connector.Id != exclude.Id)
            {
                return connector;
            }
        }

        return null;
    }

    /// <summary>
    /// Throws when the instance has no connector set. A single valid connector serves as both
    /// primary and secondary. Any other count, including zero, goes to the connector repository.
    /// </summary>
    private (Connector primaryConnector, Connector secondaryConnector) GetPrimaryAndSecondaryConnectors(FamilyInstance familyInstance)
    {
        ArgumentNullException.ThrowIfNull(familyInstance);

        ConnectorManager? connectorManager = familyInstance.MEPModel?.ConnectorManager;
        if (connectorManager?.Connectors is null)
        {
            throw new InvalidOperationException("構成部材のコネクタを取得できませんでした。");
        }

        var validConnectors = new List<Connector>();
        validConnectors.AddRange(ConnectorRepository.GetValidConnectors(familyInstance));

        if (validConnectors.Count == 1)
        {
            Connector connector = validConnectors[0];
            return (connector, connector);
        }

        // Every InvalidOperationException thrown here, including the ones raised just below, is
        // rethrown with one combined message and the original exception kept as the inner
        // exception.
        try
        {
            ElementIdValueObject instanceId = RevitTypeConverter.ToElementIdValueObject(familyInstance.Id);
            var primaryAndSecondaryEntities = _connectorRepository.GetPrimaryAndSecondaryConnectors(instanceId)
                ?? throw new InvalidOperationException("構成部材の主コネクタまたは副コネクタを取得できませんでした。");

            Connector primaryConnector = _connectorRepository.GetRevitConnectorFromEntity(primaryAndSecondaryEntities.Item1)
                ?? throw new InvalidOperationException("主コネクタが見つかりませんでした。");
            Connector secondaryConnector = _connectorRepository.GetRevitConnectorFromEntity(primaryAndSecondaryEntities.Item2)
                ?? throw new InvalidOperationException("副コネクタが見つかりませんでした。");

            return (primaryConnector, secondaryConnector);
        }
        catch (InvalidOperationException ex)
        {
            throw new InvalidOperationException("構成部材の主コネクタまたは副コネクタを取得できませんでした。", ex);
        }
    }
}
