/*
 * Places one DED bus duct segment as a non-structural family instance at the given midpoint. It
 * writes the segment length into the named numeric parameter, then has the connector service turn
 * the instance along the segment. The symbol is activated first when it is inactive.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ObteRo.Extensions;

namespace ObteRo.Services.EPSAutoModeling;

internal sealed class DEDFactory
{
    private readonly Document _doc;
    private readonly BusDuctRiserConnectorService _connectorService;
    private readonly string _lengthParameterName;

    public DEDFactory(Document doc, BusDuctRiserConnectorService connectorService, string lengthParameterName)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _connectorService = connectorService ?? throw new ArgumentNullException(nameof(connectorService));
        _lengthParameterName = lengthParameterName ?? throw new ArgumentNullException(nameof(lengthParameterName));
    }

    public FamilyInstance CreateDedSegment(
        FamilySymbol symbol,
        XYZ start,
        XYZ end,
        XYZ mid,
        double segmentLengthInternal,
        bool isTopDedSegment,
        bool isBottomDedSegment)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(end);
        ArgumentNullException.ThrowIfNull(mid);

        // Revit needs an active symbol before NewFamilyInstance can place it. The regenerate lets
        // the activation take effect before placement.
        if (!symbol.IsActive)
        {
            symbol.Activate();
            _doc.Regenerate();
        }

        var instance = _doc.Create.NewFamilyInstance(mid, symbol, StructuralType.NonStructural);
        instance.SetNumericParameter(_lengthParameterName, segmentLengthInternal);
        // Only a segment flagged as top and not also bottom is rotated with the two points in
        // reverse order. Every other case, including a single segment flagged both ways, passes
        // start then end.
        if (isTopDedSegment && !isBottomDedSegment)
        {
            _connectorService.TryRotateToDirection(instance, end, start);
        }
        else
        {
            _connectorService.TryRotateToDirection(instance, start, end);
        }

        return instance;
    }
}
