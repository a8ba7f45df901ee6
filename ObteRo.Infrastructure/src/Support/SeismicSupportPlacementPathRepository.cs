/*
 * Supplies, for a selected busduct, the ordered list of system components along which supports can
 * be placed. The constructor builds a component collector once from the document and the connector
 * repository. Each request hands the collection and ordering to that collector and wraps the
 * ordered result in a path value object.
 */
namespace ObteRo.Infrastructure.Support;
using Autodesk.Revit.DB;
using ObteRo.Infrastructure.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Connector;
using ObteRo.Domain.SystemComponent;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Converters;
using System;
using System.Collections.Generic;

/// <summary>
/// 選択したバスダクト配管系に対応する配置対象構成部材を提供する。
/// </summary>
public sealed class SeismicSupportPlacementPathRepository : ISupportPlacementPathRepository
{
    /// <summary>
    /// Built once in the constructor and reused for every request, so both constructor arguments
    /// must be non-null before it is created.
    /// </summary>
    private readonly SeismicSupportSystemComponentCollector _componentCollector;

    public SeismicSupportPlacementPathRepository(Document document, ConnectorRepository connectorRepository)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(connectorRepository);
        _componentCollector = new SeismicSupportSystemComponentCollector(document, connectorRepository);
    }

    /// <inheritdoc />
    public SupportPlacementPathValueObject GetSupportPlacementPath(ElementIdValueObject selectedBusductId)
    {
        ArgumentNullException.ThrowIfNull(selectedBusductId);
        // The order produced by the collector is kept as it is in the returned path.
        IReadOnlyList<SupportSpanSystemComponentValueObject> orderedComponents =
            _componentCollector.CollectOrderedComponentsForPlacement(selectedBusductId);
        return new SupportPlacementPathValueObject(orderedComponents);
    }
}
