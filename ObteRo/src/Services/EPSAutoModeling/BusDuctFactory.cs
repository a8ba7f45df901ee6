/*
 * Creates one unhosted, non-structural bus duct segment at a given midpoint. It sets the length
 * parameter whose name was supplied at construction, then has the connector service rotate the
 * instance so its connector direction runs from start to end.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ObteRo.Extensions;

namespace ObteRo.Services.EPSAutoModeling;

/// <summary>Busduct 系ファミリの配置生成を担当するファクトリー。</summary>
internal sealed class BusDuctFactory
{
    private readonly Document _doc;
    private readonly BusDuctRiserConnectorService _connectorService;
    private readonly string _lengthParameterName;

    public BusDuctFactory(Document doc, BusDuctRiserConnectorService connectorService, string lengthParameterName)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _connectorService = connectorService ?? throw new ArgumentNullException(nameof(connectorService));
        _lengthParameterName = lengthParameterName ?? throw new ArgumentNullException(nameof(lengthParameterName));
    }

    /// <summary>seg1本分のインスタンスを生成し、長さパラメータと方向を反映する。</summary>
    public FamilyInstance CreateBusDuctSegment(
        FamilySymbol symbol,
        XYZ start,
        XYZ end,
        XYZ mid,
        double segmentLengthInternal)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(end);
        ArgumentNullException.ThrowIfNull(mid);

        // An inactive type is activated and the document regenerated before an instance of it is
        // created.
        if (!symbol.IsActive) { symbol.Activate(); _doc.Regenerate(); }

        // The midpoint is used because the connector service rotates about an axis through the
        // start–end midpoint, so the segment turns in place.
        var instance = _doc.Create.NewFamilyInstance(mid, symbol, StructuralType.NonStructural);
        // The length is written as given, in internal units; it is not checked against the
        // start–end distance.
        instance.SetNumericParameter(_lengthParameterName, segmentLengthInternal);
        _connectorService.TryRotateToDirection(instance, start, end);
        return instance;
    }
}
