/*
 * Static helpers that read values from a support family instance in a Revit document and turn
 * every failure into an InvalidOperationException whose message names the instance, the parameter
 * or the selector. The methods share no state, but their inputs chain. ResolveSupportInstance
 * turns a domain element id into the FamilyInstance. ResolveLengthParameterAsMeters and
 * ResolveSelectedNestedInstanceBySelector then read from that instance. The nested instance picked
 * by the selector is what ResolveUnitWeight reads from, and its type name is what
 * ResolveSteelSizeDefinitionByRevitTypeName matches against the steel size definitions.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.SupportPart;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Instance;
using Autodesk.Revit.DB;

namespace ObteRo.Infrastructure.Support;

/// <summary>
/// 支持材ファミリからRevitパラメータ値を解決するヘルパ
/// </summary>
internal static class SupportStrengthParameterResolver
{
    public static FamilyInstance ResolveSupportInstance(Document document, ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(supportElementId);

        var elementId = RevitTypeConverter.ToElementId(supportElementId);
        // The is-not pattern rejects both a null result (no element with that id) and an element
        // of another class, so both cases raise the same exception.
        if (document.GetElement(elementId) is not FamilyInstance supportInstance)
        {
            throw new InvalidOperationException("指定した要素は支持材ファミリではありません。");
        }

        return supportInstance;
    }

    public static LengthValueObject ResolveLengthParameterAsMeters(FamilyInstance supportInstance, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(supportInstance);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameterName);

        var parameter = RevitParameterReader.GetInstanceParameter(supportInstance, parameterName);
        // An absent parameter and one with no value give the same error, before its storage type
        // is looked at.
        if (parameter == null || parameter.HasValue == false)
        {
            throw new InvalidOperationException(
                supportInstance.Name + "のインスタンスパラメータ「" + parameterName + "」を取得できませんでした。");
        }

        // The storage type is checked first so that a text or integer parameter is never read as a
        // length.
        if (parameter.StorageType != StorageType.Double)
        {
            throw new InvalidOperationException(
                supportInstance.Name + "のインスタンスパラメータ「" + parameterName + "」の型が長さ（Double）ではありません。");
        }

        var feetValue = RevitParameterReader.GetParameterNumber(parameter, parameterName);
        // The value is converted from Revit internal feet to metres; for example, 10 ft stored
        // internally becomes 3.048 m.
        var meterValue = UnitUtils.ConvertFromInternalUnits(feetValue, UnitTypeId.Meters);

        // A range rejection from the LengthValueObject constructor is rewrapped so the message
        // carries the instance and parameter name, and the original exception is kept as the inner
        // exception.
        try
        {
            return new LengthValueObject(meterValue);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            throw new InvalidOperationException(
                supportInstance.Name + "のインスタンスパラメータ「" + parameterName + "」の値が不正です。", ex);
        }
    }

    public static UnitWeightValueObject ResolveUnitWeight(
        FamilyInstance selectedNested,
        string unitWeightParameterName)
    {
        ArgumentNullException.ThrowIfNull(selectedNested);
        ArgumentException.ThrowIfNullOrWhiteSpace(unitWeightParameterName);

        // Only a null parameter is rejected here; unlike the length reader, no HasValue or
        // StorageType check is made, and the value goes straight to GetParameterNumber.
        var unitWeightParameter = RevitParameterReader.GetTypeParameter(selectedNested, unitWeightParameterName)
                                 ?? throw new InvalidOperationException(
                                     "子ファミリのタイプパラメータ「" + unitWeightParameterName + "」を取得できませんでした。");

        // The number is passed on as read, with no unit conversion.
        var unitWeight = RevitParameterReader.GetParameterNumber(unitWeightParameter, unitWeightParameterName);
        return new UnitWeightValueObject(unitWeight);
    }

    /// <summary>
    /// 親ファミリのインスタンスパラメータの参照が向き先と一致する子ファミリインスタンスを返す
    /// </summary>
    public static FamilyInstance ResolveSelectedNestedInstanceBySelector(
        FamilyInstance supportInstance,
        string selectorParameterName)
    {
        ArgumentNullException.ThrowIfNull(supportInstance);
        ArgumentException.ThrowIfNullOrWhiteSpace(selectorParameterName);

        var nestedInstances = RevitParameterReader.GetNestedFamilyInstances(supportInstance);
        // A support with no nested instances fails before the selector parameter is read at all.
        if (nestedInstances.Count == 0)
        {
            throw new InvalidOperationException(
                supportInstance.Name + "の子ファミリを取得できませんでした。");
        }

        var selectorParameter = RevitParameterReader.GetInstanceParameter(supportInstance, selectorParameterName);
        if (selectorParameter == null || selectorParameter.HasValue == false)
        {
            throw new InvalidOperationException(
                supportInstance.Name + "のインスタンスパラメータ「" + selectorParameterName + "」を取得できませんでした。");
        }

        // The selector must hold an ElementId because its value is compared with the Symbol ids of
        // the nested instances below.
        if (selectorParameter.StorageType != StorageType.ElementId)
        {
            throw new InvalidOperationException(
                supportInstance.Name + "のインスタンスパラメータ「" + selectorParameterName + "」の型がElementIdではありません。");
        }

        var selectedTypeId = selectorParameter.AsElementId();
        // InvalidElementId means the parameter exists and has storage but points at no type, which
        // is reported as unset rather than as not found.
        if (selectedTypeId == ElementId.InvalidElementId)
        {
            throw new InvalidOperationException(
                supportInstance.Name + "のインスタンスパラメータ「" + selectorParameterName + "」が未設定です。");
        }

        // This is a linear scan that returns the first nested instance whose type id equals the
        // selected id, so when several children share that type, the earliest in the list wins.
        // Children without a symbol are skipped.
        for (var i = 0; i < nestedInstances.Count; i++)
        {
            var nestedInstance = nestedInstances[i];
            var symbol = nestedInstance.Symbol;
            if (symbol != null && symbol.Id == selectedTypeId)
            {
                return nestedInstance;
            }
        }

        throw new InvalidOperationException(
            supportInstance.Name + "のインスタンスパラメータ「" + selectorParameterName + "」に一致する子ファミリを取得できませんでした。");
    }

    /// <summary>
    /// 選択子ファミリのタイプ名からSteelSize定義を解決する（ファミリ側に名称・寸法を追加しなくても解決可能）
    /// </summary>
    public static SteelSizeDefinitionValueObject ResolveSteelSizeDefinitionByRevitTypeName(
        IReadOnlyList<SteelSizeDefinitionValueObject> definitions,
        string? revitTypeName,
        string selectorParameterName)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentException.ThrowIfNullOrWhiteSpace(selectorParameterName);

        // A blank type name is rejected before the definitions are examined, and the message names
        // the selector because the name came from the child that the selector picked.
        if (string.IsNullOrWhiteSpace(revitTypeName))
        {
            throw new InvalidOperationException(
                "「" + selectorParameterName + "」に一致する子ファミリのタイプ名を取得できませんでした。");
        }

        if (definitions.Count == 0)
        {
            throw new InvalidOperationException("鋼材サイズ定義が存在しません。");
        }

        // Every match is collected instead of stopping at the first one, so duplicate
        // RevitTypeName entries are caught. The comparison ignores case, so "ABC" and "abc" both
        // match.
        var matchedDefinitions = new List<SteelSizeDefinitionValueObject>();
        for (var i = 0; i < definitions.Count; i++)
        {
            var definition = definitions[i];
            if (string.Equals(definition.RevitTypeName, revitTypeName, StringComparison.OrdinalIgnoreCase))
            {
                matchedDefinitions.Add(definition);
            }
        }

        // Exactly one match is returned, zero matches report a missing definition, and two or more
        // report that the names are not unique.
        if (matchedDefinitions.Count == 1)
        {
            return matchedDefinitions[0];
        }

        if (matchedDefinitions.Count == 0)
        {
            throw new InvalidOperationException(
                "「" + selectorParameterName + "」で選択されたタイプ名「" + revitTypeName + "」" +
                "に対応する鋼材サイズ定義が見つかりませんでした。SteelSizeDefinitionのRevitTypeNameを確認してください。");
        }

        throw new InvalidOperationException(
            "「" + selectorParameterName + "」で選択されたタイプ名「" + revitTypeName + "」" +
            "に対応する鋼材サイズ定義が複数存在します。SteelSizeDefinitionのRevitTypeNameは一意になるように設定してください。");
    }
}
