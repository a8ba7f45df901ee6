/*
 * Works out a busduct's layout direction and section size from a component the user picked and the
 * point they clicked. The direction comes from the axes of the component connector nearest the
 * click. The width and height come from the component's type parameters "幅" and "高さ", converted to
 * millimetres. GetSectionDimension resolves the element first, then gets the direction, then reads
 * the two dimensions. Any failure along the way throws InvalidOperationException.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;
using ObteRo.Infrastructure.Instance;

namespace ObteRo.Infrastructure.Support;

/// <summary>
/// 配置操作時に選択した構成部材からダクトタイプの縦・横寸法を取得する。
/// </summary>
public sealed class BusductSectionDimensionSelector : IBusductSectionDimensionSelector
{
    /// <summary>
    /// Looked up by exact parameter name on the element's type, so a family type that uses other
    /// names fails with a not-found error.
    /// </summary>
    private const string WidthParameterName = "幅";
    private const string HeightParameterName = "高さ";

    private readonly Document _document;

    /// <summary>
    /// <see cref="BusductSectionDimensionSelector"/>の新しいインスタンスを初期化する。
    /// </summary>
    /// <param name="document">寸法を取得するRevitドキュメント。</param>
    /// <exception cref="ArgumentNullException">documentがnullである場合。</exception>
    public BusductSectionDimensionSelector(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
    }

    /// <summary>
    /// 選択構成部材のダクトタイプから、ダクト縦・横方向および縦・横寸法を取得する。
    /// </summary>
    /// <param name="componentId">対象構成部材のID。</param>
    /// <param name="clickedPoint">ユーザーが指定した配置元の座標。</param>
    /// <returns>ダクト縦・横方向および縦・横寸法。</returns>
    public BusductSectionDimensionValueObject GetSectionDimension(
        ElementIdValueObject componentId,
        PositionValueObject clickedPoint)
    {
        ArgumentNullException.ThrowIfNull(componentId);
        ArgumentNullException.ThrowIfNull(clickedPoint);

        ElementId revitComponentId = RevitTypeConverter.ToElementId(componentId);
        // GetElement returns null for an id that is not in this document, which is turned into an
        // exception just below.
        Element? component = _document.GetElement(revitComponentId);

        if (component is null)
        {
            throw new InvalidOperationException("構成部材を取得できませんでした。");
        }

        XYZ revitClickedPoint = GeometryConverter.ToXYZ(clickedPoint);
        // The direction is found before the dimensions, so a component with no usable connector
        // fails before its type parameters are read.
        BusductLayoutDirectionValueObject direction = GetBusductLayoutDirection(
            component,
            revitClickedPoint);
        (LengthValueObject widthMillimeters, LengthValueObject heightMillimeters) =
            GetBusductSectionDimensionsMillimeters(component);

        return new BusductSectionDimensionValueObject(
            direction,
            widthMillimeters,
            heightMillimeters);
    }

    /// <summary>
    /// 選択構成部材のダクトタイプから見たダクト縦・横方向を取得する。
    /// </summary>
    /// <param name="component">対象の設備ダクト構成部材。</param>
    /// <param name="clickedPoint">ユーザーが指定した配置元の座標。</param>
    /// <returns>ダクト縦・横方向。</returns>
    /// <exception cref="InvalidOperationException">
    /// 方向を決定できない場合にスローされる。
    /// </exception>
    private static BusductLayoutDirectionValueObject GetBusductLayoutDirection(
        Element component,
        XYZ clickedPoint)
    {
        (XYZ connectorZAxis, XYZ firstAxisVector) =
            SupportOperationGeometryService.GetNearestConnectorAxes(component, clickedPoint);

        DirectionValueObject firstAxis = GeometryConverter.ToDirectionValueObject(firstAxisVector);
        DirectionValueObject connectorZAxisDirection = GeometryConverter.ToDirectionValueObject(connectorZAxis);
        // The cross product of the connector Z axis and the first axis gives the second in-plane
        // axis, for example (0,0,1) × (1,0,0) = (0,1,0), completing a right-handed basis on the
        // connector face.
        DirectionValueObject secondAxis = connectorZAxisDirection.CrossProduct(firstAxis);

        return BusductLayoutDirectionValueObject.Determine(
            basisX: firstAxis,
            basisY: secondAxis);
    }

    /// <summary>
    /// 構成部材のタイプから「幅」「高さ」を取得し、単位をミリメートルへ変更して返す。
    /// </summary>
    /// <param name="component">寸法を取得する構成部材。</param>
    /// <returns>
    /// 幅と高さのタプル。
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// 取得に失敗した場合にスローされる。
    /// </exception>
    private static (LengthValueObject WidthMillimeters, LengthValueObject HeightMillimeters) GetBusductSectionDimensionsMillimeters(
        Element component)
    {
        // Both parameters are looked up before either value is read, so a missing "高さ" is reported
        // even when "幅" would have read fine.
        Parameter widthParameter = GetComponentTypeLengthParameter(
            component,
            WidthParameterName);

        Parameter heightParameter = GetComponentTypeLengthParameter(
            component,
            HeightParameterName);

        double widthInternalValue = GetLengthParameterInternalValue(
            widthParameter,
            WidthParameterName);

        double heightInternalValue = GetLengthParameterInternalValue(
            heightParameter,
            HeightParameterName);

        // Revit stores lengths internally in feet, so an internal value of 1.0 becomes 304.8 mm
        // here.
        double widthMillimeters = UnitUtils.ConvertFromInternalUnits(
            widthInternalValue,
            UnitTypeId.Millimeters);

        double heightMillimeters = UnitUtils.ConvertFromInternalUnits(
            heightInternalValue,
            UnitTypeId.Millimeters);

        return (
            new LengthValueObject(widthMillimeters),
            new LengthValueObject(heightMillimeters));
    }

    /// <summary>
    /// 構成部材タイプから長さ型の寸法パラメータを取得する。
    /// </summary>
    /// <param name="component">対象の設備ダクト構成部材。</param>
    /// <param name="parameterName">取得するパラメータ名。</param>
    /// <returns>取得した長さパラメータ。</returns>
    /// <exception cref="InvalidOperationException">
    /// パラメータが見つからない場合にスローされる。
    /// </exception>
    private static Parameter GetComponentTypeLengthParameter(
        Element component,
        string parameterName)
    {
        // Turns the null from TryGetTypeParameter, whether the type or the parameter is missing,
        // into one exception that names the parameter.
        return TryGetTypeParameter(
            component,
            parameterName)
            ?? throw new InvalidOperationException(
                $"配置先構成部材タイプから「{parameterName}」パラメータを取得できませんでした。");
    }

    /// <summary>
    /// 要素のタイプからパラメータを取得する。タイプが取得できない場合はnullを返す。
    /// </summary>
    /// <param name="element">対象の要素。</param>
    /// <param name="parameterName">取得するパラメータ名。</param>
    /// <returns>取得したパラメータ、またはnull。</returns>
    /// <remarks>
    /// インスタンスパラメータではなく、要素のタイプに設定されている
    /// 「幅」「高さ」などの寸法を取得するために使用する。
    /// </remarks>
    private static Parameter? TryGetTypeParameter(
        Element element,
        string parameterName)
    {
        ElementId typeId = element.GetTypeId();

        // Elements with no type report InvalidElementId, and this case returns null rather than
        // throwing.
        if (typeId == ElementId.InvalidElementId)
        {
            return null;
        }

        Element? type = element.Document.GetElement(typeId);
        // LookupParameter returns null when the type has no parameter of that name.
        return type?.LookupParameter(parameterName);
    }

    /// <summary>
    /// 長さ型パラメータからRevit内部単位系における値を取得する。
    /// </summary>
    /// <param name="parameter">値を取得するパラメータ。</param>
    /// <param name="parameterName">異常データの表示に使うパラメータ名。</param>
    /// <returns>Revit内部単位系のDouble値。</returns>
    /// <exception cref="InvalidOperationException">
    /// パラメータが未設定、または長さ型ではない場合にスローされる。
    /// </exception>
    private static double GetLengthParameterInternalValue(
        Parameter parameter,
        string parameterName)
    {
        // Rejects a parameter that exists but has never been given a value, before its storage
        // type is checked.
        if (!parameter.HasValue)
        {
            throw new InvalidOperationException(
                $"パラメータ「{parameterName}」に値が設定されていません。");
        }

        // A length value must be stored as a double, so integer, string and element-id parameters
        // are refused here.
        if (parameter.StorageType != StorageType.Double)
        {
            throw new InvalidOperationException(
                $"パラメータ「{parameterName}」の型が長さ（Double）ではありません。");
        }

        return RevitParameterReader.GetParameterNumber(
            parameter,
            parameterName);
    }
}
