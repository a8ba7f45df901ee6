/*
 * Reads a Revit FamilyInstance by id and builds a SeismicBusductEntity from its type parameters,
 * instance parameters and primary connector. FindById separates two outcomes. It returns null when
 * the element is missing, is not a FamilyInstance, has blank shape text or is not a busduct. Once
 * the element is known to be a busduct, any missing connector or required parameter throws
 * InvalidOperationException.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Level;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Instance;

namespace ObteRo.Infrastructure.Busduct;

/// <summary>
/// RevitのFamilyInstance要素から耐震用バスダクト情報を取得するリポジトリ
/// </summary>
public class SeismicBusductRepository : ISeismicBusductRepository
{
    /// <summary>
    /// The shape, model, wiring, material, rated current and unit weight names are looked up as
    /// type parameters, and the outdoor and FD names as instance parameters.
    /// </summary>
    private const string ShapeParameterName = "形状";
    private const string ModelParameterName = "型式";
    private const string WiringParameterName = "配電方式";
    private const string MaterialParameterName = "材質";
    private const string OutdoorParameterName = "屋外";
    private const string RatedCurrentParameterName = "定格電流";
    private const string UnitWeightParameterName = "単位重量";
    private const string TotalLengthParameterName = "FD";

    private readonly Document _document;
    /// <summary>
    /// Used only to find the primary connector that fixes the layout direction.
    /// </summary>
    private readonly ConnectorRepository _connectorRepository;

    public SeismicBusductRepository(Document document, ConnectorRepository connectorRepository)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(connectorRepository);

        _document = document;
        _connectorRepository = connectorRepository;
    }

    public SeismicBusductEntity? FindById(ElementIdValueObject id)
    {
        ArgumentNullException.ThrowIfNull(id);

        var revitId = RevitTypeConverter.ToElementId(id);
        // The as-cast turns an id with no element, or an element of another class, into null
        // instead of an exception.
        var element = _document.GetElement(revitId) as FamilyInstance;

        if (element is null)
        {
            return null;
        }

        // Blank shape text means the element is not handled here, so it returns null rather than
        // throwing.
        var shapeText = element.GetTypeParameterText(ShapeParameterName);
        if (string.IsNullOrWhiteSpace(shapeText))
        {
            return null;
        }

        var shape = BusductShapeValueObject.FromParameterText(shapeText);

        // バスダクト以外は対象外（このクラスは耐震用バスダクト専用のリポジトリ）
        if (!shape.IsBusduct())
        {
            return null;
        }

        // The layout direction is resolved before any type parameter is read. A busduct without a
        // usable primary connector therefore fails on that, even if parameters are missing too.
        var layoutDirection = ResolveLayoutDirection(element);

        var modelText = element.GetTypeParameterText(ModelParameterName);
        if (string.IsNullOrWhiteSpace(modelText))
        {
            throw new InvalidOperationException("バスダクトの型式パラメータを取得できませんでした。タイプパラメータを確認してください。");
        }

        var model = BusductModelValueObject.FromParameterText(modelText);

        var wiringText = element.GetTypeParameterText(WiringParameterName);
        if (string.IsNullOrWhiteSpace(wiringText))
        {
            throw new InvalidOperationException("バスダクトの配電方式パラメータを取得できませんでした。タイプパラメータを確認してください。");
        }

        var wiring = new WiringSystemValueObject(wiringText);

        var materialText = element.GetTypeParameterText(MaterialParameterName);
        if (string.IsNullOrWhiteSpace(materialText))
        {
            throw new InvalidOperationException("バスダクトの材質パラメータを取得できませんでした。タイプパラメータを確認してください。");
        }

        var material = new MaterialValueObject(materialText);

        // Numeric parameters must exist and have a value; unlike the text parameters, they are not
        // checked for blank text.
        var ratedCurrentParameter = element.GetTypeParameter(RatedCurrentParameterName);
        if (ratedCurrentParameter is null || !ratedCurrentParameter.HasValue)
        {
            throw new InvalidOperationException("バスダクトの定格電流パラメータを取得できませんでした。タイプパラメータを確認してください。");
        }
        var ratedCurrent = Domain.StructuralComponent.RatedCurrentValueObject.FromDouble(
            ratedCurrentParameter.GetParameterNumber(RatedCurrentParameterName));

        var unitWeightParameter = element.GetTypeParameter(UnitWeightParameterName);
        if (unitWeightParameter is null || !unitWeightParameter.HasValue)
        {
            throw new InvalidOperationException("バスダクトの単位重量パラメータを取得できませんでした。タイプパラメータを確認してください。");
        }
        var unitWeight = new UnitWeightValueObject(
            unitWeightParameter.GetParameterNumber(UnitWeightParameterName));

        var installationEnvironment = ResolveInstallationEnvironment(element);

        var elevation = ResolveElevation(element);
        var length = ResolveLength(element);

        // The color is fixed at black for every busduct and not read from the element.
        var color = new RgbColorValueObject(0, 0, 0);

        // upperLevel is always passed as null here; totalLength is the FD instance parameter.
        return new SeismicBusductEntity(
            id: id,
            elevation: elevation,
            upperLevel: null,
            totalLength: length,
            layoutDirection: layoutDirection,
            model: model,
            wiring: wiring,
            installationEnvironment: installationEnvironment,
            material: material,
            ratedCurrent: ratedCurrent,
            unitWeight: unitWeight,
            color: color);
    }

    private BusductLayoutDirectionValueObject ResolveLayoutDirection(FamilyInstance familyInstance)
    {
        // The element's own connector set is checked before asking the repository. An element
        // without an MEP model, or without connectors, fails with the same message as one without
        // a primary connector.
        if (familyInstance.MEPModel?.ConnectorManager?.Connectors is null)
        {
            throw new InvalidOperationException(
                "バスダクトの配置方向を判定できませんでした。主コネクタを確認してください。");
        }

        var familyInstanceId = RevitTypeConverter.ToElementIdValueObject(familyInstance.Id);
        var primaryConnector = _connectorRepository.GetPrimaryConnector(familyInstanceId);

        if (primaryConnector == null)
        {
            throw new InvalidOperationException(
                "バスダクトの配置方向を判定できませんでした。主コネクタを確認してください。");
        }

        var primaryPlaneNormal = primaryConnector.PlaneNormal;
        // Determine gets the connector's plane normal plus the vector from
        // Direction.CrossProduct(PlaneNormal), in that operand order.
        var crossProduct = primaryConnector.Direction.CrossProduct(primaryConnector.PlaneNormal);

        return BusductLayoutDirectionValueObject.Determine(primaryPlaneNormal, crossProduct);
    }

    private double ResolveElevation(FamilyInstance familyInstance)
    {
        // Point-based instances use the Z of their insertion point. Any other location falls
        // through to the bounding box.
        if (familyInstance.Location is LocationPoint locationPoint)
        {
            return locationPoint.Point.Z;
        }

        var boundingBox = familyInstance.get_BoundingBox(null);
        // The middle of the model bounding box is used: Min.Z 10 and Max.Z 12 give 11. With no
        // bounding box the elevation is 0.
        return boundingBox is null ? 0d : (boundingBox.Min.Z + boundingBox.Max.Z) / 2d;
    }

    /// <summary>
    /// バスダクトの長さを、インスタンスパラメータ「FD」から取得する。
    /// </summary>
    private double ResolveLength(FamilyInstance familyInstance)
    {
        var totalLengthParameter = familyInstance.GetInstanceParameter(TotalLengthParameterName);
        if (totalLengthParameter is null || !totalLengthParameter.HasValue)
        {
            throw new InvalidOperationException(
                "バスダクトのFDパラメータを取得できませんでした。インスタンスパラメータを確認してください。");
        }

        return totalLengthParameter.GetParameterNumber(TotalLengthParameterName);
    }

    private BusductInstallationEnvironmentValueObject ResolveInstallationEnvironment(FamilyInstance familyInstance)
    {
        var outdoorParameter = familyInstance.GetInstanceParameter(OutdoorParameterName);
        if (outdoorParameter is null || !outdoorParameter.HasValue)
        {
            throw new InvalidOperationException("バスダクトの屋外パラメータを取得できませんでした。");
        }

        // Only Integer storage is accepted, so a parameter of another type throws instead of being
        // read.
        if (outdoorParameter.StorageType != StorageType.Integer)
        {
            throw new InvalidOperationException("屋外パラメータの型が Integer ではありません。");
        }

        // Any nonzero value counts as outdoor: 1 gives outdoor and 0 gives indoor.
        var isOutdoor = outdoorParameter.AsInteger() != 0;
        return BusductInstallationEnvironmentValueObject.FromOutdoorFlag(isOutdoor);
    }
}
