/*
 * Converts the text of the parameter named by ShapeParameterName into a ComponentShape value. The
 * value comes either from an element ID resolved against the document held by the instance, or
 * directly from a FamilyInstance or FamilySymbol through the static methods. Every path ends in
 * ParseComponentShape, which separates Null from Unknown. Null means nothing could be read,
 * because the element is not a FamilyInstance or the parameter is missing. Unknown means a
 * parameter was found but its text is empty or does not name a usable member.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Instance;

namespace ObteRo.Infrastructure.StructuralComponent;

/// <summary>
/// 構造コンポーネントの形状を読み取るクラス
/// </summary>
public class ComponentShapeReader : IComponentShapeReader
{
    private const string ShapeParameterName = "形状";

    /// <summary>
    /// Document used by GetComponentShape to resolve element IDs; it is assigned once in the
    /// constructor and is never null after that.
    /// </summary>
    private readonly Document _document;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="document">Revitドキュメント</param>
    public ComponentShapeReader(Document document)
    {
        if (document == null)
            throw new ArgumentNullException(nameof(document));

        _document = document;
    }

    /// <summary>
    /// 指定された要素IDから構造コンポーネントの形状を取得
    /// </summary>
    /// <param name="elementId">要素ID</param>
    /// <returns>構造コンポーネントの形状、取得できない場合はNull</returns>
    public ComponentShape GetComponentShape(ElementIdValueObject elementId)
    {
        if (elementId == null)
            throw new ArgumentNullException(nameof(elementId));

        var revitElementId = elementId.ToElementId();
        // GetElement returns null when no element has this ID, and null fails the pattern check
        // below, so that case also yields Null.
        var element = _document.GetElement(revitElementId);

        // Only FamilyInstance elements are read; every other element type returns Null without any
        // parameter lookup.
        if (element is FamilyInstance familyInstance)
        {
            return GetComponentShapeFromFamilyInstance(familyInstance);
        }

        return ComponentShape.Null;
    }

    /// <summary>
    /// FamilyInstanceから構造コンポーネントの形状を取得
    /// </summary>
    /// <param name="familyInstance">FamilyInstance</param>
    /// <returns>構造コンポーネントの形状、取得できない場合はNull</returns>
    public static ComponentShape GetComponentShapeFromFamilyInstance(FamilyInstance familyInstance)
    {
        if (familyInstance == null)
            throw new ArgumentNullException(nameof(familyInstance));

        var parameter = RevitParameterReader.GetTypeParameter(familyInstance, ShapeParameterName);
        return ParseComponentShape(parameter);
    }

    /// <summary>
    /// FamilySymbolから構造コンポーネントの形状を取得
    /// </summary>
    /// <param name="familySymbol">FamilySymbol</param>
    /// <returns>構造コンポーネントの形状、取得できない場合はNull</returns>
    public static ComponentShape GetComponentShapeFromFamilySymbol(FamilySymbol familySymbol)
    {
        if (familySymbol == null)
            throw new ArgumentNullException(nameof(familySymbol));

        var parameter = RevitParameterReader.GetTypeParameter(familySymbol, ShapeParameterName);
        return ParseComponentShape(parameter);
    }

    /// <summary>
    /// Parameterから構造コンポーネントの形状を解析
    /// </summary>
    /// <param name="parameter">構造コンポーネントの形状が格納されているParameter</param>
    /// <returns>構造コンポーネントの形状、Parameterがない場合はNull、解析できない場合はUnknown</returns>
    private static ComponentShape ParseComponentShape(Parameter? parameter)
    {
        if (parameter == null)
            return ComponentShape.Null;

        string? shapeText = RevitParameterReader.GetParameterText(parameter);
        // A parameter that exists but holds no text gives Unknown, not Null, which keeps an unset
        // value distinct from an absent parameter.
        if (string.IsNullOrEmpty(shapeText))
            return ComponentShape.Unknown;

        // The comparison ignores case. For example, the text "unknown" parses to
        // ComponentShape.Unknown, fails the final check and reaches the Unknown return below by
        // that path, while the text "null" is likewise turned into Unknown instead of Null.
        if (Enum.TryParse<ComponentShape>(shapeText, ignoreCase: true, out var shape)
            && shape != ComponentShape.Null
            && shape != ComponentShape.Unknown)
            return shape;

        return ComponentShape.Unknown;
    }
}
