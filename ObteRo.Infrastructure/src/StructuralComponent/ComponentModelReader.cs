/*
 * Converts the text of the parameter named by ModelParameterName into a ComponentModel value. The
 * value comes either from an element ID resolved against the document held by the instance, or
 * directly from a FamilyInstance or FamilySymbol through the static methods. Every path ends in
 * ParseComponentModel, which keeps two failure states apart. Null means there was nothing to read,
 * because the element is not a FamilyInstance or the parameter is missing. Unknown means a
 * parameter exists but its text is empty or names no usable member.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Instance;

namespace ObteRo.Infrastructure.StructuralComponent;

/// <summary>
/// 構造コンポーネントの型式を読み取るクラス
/// </summary>
public class ComponentModelReader : IComponentModelReader
{
    private const string ModelParameterName = "型式";

    /// <summary>
    /// Document that GetComponentModel resolves IDs against; it is set once in the constructor and
    /// is never null after that.
    /// </summary>
    private readonly Document _document;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="document">Revitドキュメント</param>
    public ComponentModelReader(Document document)
    {
        if (document == null)
            throw new ArgumentNullException(nameof(document));

        _document = document;
    }

    /// <summary>
    /// 指定された要素IDから構造コンポーネントの型式を取得
    /// </summary>
    /// <param name="elementId">要素ID</param>
    /// <returns>構造コンポーネントの型式、取得できない場合はNull</returns>
    public ComponentModel GetComponentModel(ElementIdValueObject elementId)
    {
        if (elementId == null)
            throw new ArgumentNullException(nameof(elementId));

        var revitElementId = elementId.ToElementId();
        // Document.GetElement returns null for an ID with no element, and null fails the pattern
        // test below, so such an ID also gives Null.
        var element = _document.GetElement(revitElementId);

        // Only family instances are read; any other element type gives Null without looking at any
        // parameter.
        if (element is FamilyInstance familyInstance)
        {
            return GetComponentModelFromFamilyInstance(familyInstance);
        }

        return ComponentModel.Null;
    }

    /// <summary>
    /// FamilyInstanceから構造コンポーネントの型式を取得
    /// </summary>
    /// <param name="familyInstance">FamilyInstance</param>
    /// <returns>構造コンポーネントの型式、取得できない場合はNull</returns>
    public static ComponentModel GetComponentModelFromFamilyInstance(FamilyInstance familyInstance)
    {
        if (familyInstance == null)
            throw new ArgumentNullException(nameof(familyInstance));

        var parameter = RevitParameterReader.GetTypeParameter(familyInstance, ModelParameterName);
        return ParseComponentModel(parameter);
    }

    /// <summary>
    /// FamilySymbolから構造コンポーネントの型式を取得
    /// </summary>
    /// <param name="familySymbol">FamilySymbol</param>
    /// <returns>構造コンポーネントの型式、取得できない場合はNull</returns>
    public static ComponentModel GetComponentModelFromFamilySymbol(FamilySymbol familySymbol)
    {
        if (familySymbol == null)
            throw new ArgumentNullException(nameof(familySymbol));

        var parameter = RevitParameterReader.GetTypeParameter(familySymbol, ModelParameterName);
        return ParseComponentModel(parameter);
    }

    /// <summary>
    /// Parameterから構造コンポーネントの型式を解析
    /// </summary>
    /// <param name="parameter">構造コンポーネントの型式が格納されているParameter</param>
    /// <returns>構造コンポーネントの型式、Parameterがない場合はNull、解析できない場合はUnknown</returns>
    private static ComponentModel ParseComponentModel(Parameter? parameter)
    {
        if (parameter == null)
            return ComponentModel.Null;

        string? modelText = RevitParameterReader.GetParameterText(parameter);
        // Empty or null text gives Unknown rather than Null, so callers can tell a parameter that
        // is present but unset from one that is missing.
        if (string.IsNullOrEmpty(modelText))
            return ComponentModel.Unknown;

        // Matching ignores case. For example, the text "null" parses to ComponentModel.Null, is
        // rejected by the two checks that follow and falls through to Unknown, so Null stays
        // reserved for the no-parameter case.
        if (Enum.TryParse<ComponentModel>(modelText, ignoreCase: true, out var model)
            && model != ComponentModel.Null
            && model != ComponentModel.Unknown)
            return model;

        return ComponentModel.Unknown;
    }
}
