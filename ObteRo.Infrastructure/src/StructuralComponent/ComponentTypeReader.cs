/*
 * Converts the text of the parameter named by TypeParameterName into a ComponentType value. The
 * value comes either from an element ID looked up in the document held by the instance, or
 * directly from a FamilyInstance or FamilySymbol through the static methods. All paths meet in
 * ParseComponentType, which returns one of two failure states. Null means there was nothing to
 * read, because the element is not a FamilyInstance or the parameter is missing. Unknown means the
 * parameter is there but its text is empty or does not name a usable member.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Instance;

namespace ObteRo.Infrastructure.StructuralComponent;

/// <summary>
/// 構造コンポーネントのタイプを読み取るクラス
/// </summary>
public class ComponentTypeReader : IComponentTypeReader
{
    private const string TypeParameterName = "タイプ";

    /// <summary>
    /// Document against which GetComponentType resolves IDs; it is fixed in the constructor and is
    /// never null after that.
    /// </summary>
    private readonly Document _document;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="document">Revitドキュメント</param>
    public ComponentTypeReader(Document document)
    {
        if (document == null)
            throw new ArgumentNullException(nameof(document));

        _document = document;
    }

    /// <summary>
    /// 指定された要素IDから構造コンポーネントのタイプを取得
    /// </summary>
    /// <param name="elementId">要素ID</param>
    /// <returns>構造コンポーネントのタイプ、取得できない場合はNull</returns>
    public ComponentType GetComponentType(ElementIdValueObject elementId)
    {
        if (elementId == null)
            throw new ArgumentNullException(nameof(elementId));

        var revitElementId = elementId.ToElementId();
        // An ID with no element makes GetElement return null; the pattern test below then fails
        // and the method returns Null.
        var element = _document.GetElement(revitElementId);

        // Only family instances are read; any other element type gives Null without consulting a
        // parameter.
        if (element is FamilyInstance familyInstance)
        {
            return GetComponentTypeFromFamilyInstance(familyInstance);
        }

        return ComponentType.Null;
    }

    /// <summary>
    /// FamilyInstanceから構造コンポーネントのタイプを取得
    /// </summary>
    /// <param name="familyInstance">FamilyInstance</param>
    /// <returns>構造コンポーネントのタイプ、取得できない場合はNull</returns>
    public static ComponentType GetComponentTypeFromFamilyInstance(FamilyInstance familyInstance)
    {
        if (familyInstance == null)
            throw new ArgumentNullException(nameof(familyInstance));

        var parameter = RevitParameterReader.GetTypeParameter(familyInstance, TypeParameterName);
        return ParseComponentType(parameter);
    }

    /// <summary>
    /// FamilySymbolから構造コンポーネントのタイプを取得
    /// </summary>
    /// <param name="familySymbol">FamilySymbol</param>
    /// <returns>構造コンポーネントのタイプ、取得できない場合はNull</returns>
    public static ComponentType GetComponentTypeFromFamilySymbol(FamilySymbol familySymbol)
    {
        if (familySymbol == null)
            throw new ArgumentNullException(nameof(familySymbol));

        var parameter = RevitParameterReader.GetTypeParameter(familySymbol, TypeParameterName);
        return ParseComponentType(parameter);
    }

    /// <summary>
    /// Parameterから構造コンポーネントのタイプを解析
    /// </summary>
    /// <param name="parameter">構造コンポーネントのタイプが格納されているParameter</param>
    /// <returns>構造コンポーネントのタイプ、Parameterがない場合はNull、解析できない場合はUnknown</returns>
    private static ComponentType ParseComponentType(Parameter? parameter)
    {
        if (parameter == null)
            return ComponentType.Null;

        string? typeText = RevitParameterReader.GetParameterText(parameter);
        // Empty or null text maps to Unknown rather than Null, so a blank parameter is not
        // confused with a missing one.
        if (string.IsNullOrEmpty(typeText))
            return ComponentType.Unknown;

        // The match ignores case. As a trace, the text "NULL" parses to ComponentType.Null, the
        // check after it rejects that member and control reaches the final Unknown return, so the
        // parsed value can never be Null or Unknown.
        if (Enum.TryParse<ComponentType>(typeText, ignoreCase: true, out var type)
            && type != ComponentType.Null
            && type != ComponentType.Unknown)
            return type;

        return ComponentType.Unknown;
    }
}
