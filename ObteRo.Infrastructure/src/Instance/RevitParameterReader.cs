/*
 * Extension helpers that read Revit parameters by name, either from an element itself or from a
 * family instance's type. Text readers return null when the parameter is missing, has no value or
 * is blank. Number and length readers throw instead. A separate helper lists the family instances
 * nested in a parent instance.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.Geometry;

namespace ObteRo.Infrastructure.Instance;

public static class RevitParameterReader
{
public static Parameter? GetInstanceParameter(this Element element, string parameterName)
{
ArgumentNullException.ThrowIfNull(element);
ArgumentNullException.ThrowIfNull(parameterName);

return element.LookupParameter(parameterName);
}

public static Parameter? GetTypeParameter(this FamilyInstance familyInstance, string parameterName)
{
ArgumentNullException.ThrowIfNull(familyInstance);
ArgumentNullException.ThrowIfNull(parameterName);

return GetTypeParameter(familyInstance.Symbol, parameterName);
}

public static Parameter? GetTypeParameter(this FamilySymbol? symbol, string parameterName)
{
ArgumentNullException.ThrowIfNull(parameterName);

// A null symbol yields null instead of throwing, so instances without a type still go through the
// text helpers.
return symbol?.LookupParameter(parameterName);
}

public static string? GetParameterText(Parameter? parameter)
{
if (parameter is null || !parameter.HasValue)
{
return null;
}

// String parameters return their raw text. Other storage types return Revit's formatted display
// string.
var text = parameter.StorageType == StorageType.String
? parameter.AsString()
: parameter.AsValueString();

// Blank text is normalized to null, so callers only need a null check.
return string.IsNullOrWhiteSpace(text)
? null
: text;
}

public static string? GetInstanceParameterText(Element element, string parameterName)
=> GetParameterText(GetInstanceParameter(element, parameterName));

public static string? GetTypeParameterText(this FamilyInstance familyInstance, string parameterName)
=> GetParameterText(GetTypeParameter(familyInstance, parameterName));

public static string? GetTypeParameterText(FamilySymbol? symbol, string parameterName)
=> GetParameterText(GetTypeParameter(symbol, parameterName));

public static double GetParameterNumber(this Parameter parameter, string parameterName)
{
ArgumentNullException.ThrowIfNull(parameter);
ArgumentNullException.ThrowIfNull(parameterName);

// Double values are returned in Revit internal units and integers are widened to double.
// ElementId, string and other storage types throw.
return parameter.StorageType switch
{
StorageType.Double => parameter.AsDouble(),
StorageType.Integer => parameter.AsInteger(),
_ => throw new InvalidOperationException($"パラメータ「{parameterName}」の型に対応していません。")
};
}

/// <summary>
/// Checks run in order: the parameter exists, it has a value, and it is stored as a double. Each
/// failure throws its own message.
/// </summary>
public static double GetLengthParameterMm(this Element element, string parameterName)
{
var parameter = GetInstanceParameter(element, parameterName);
if (parameter is null)
{
throw new InvalidOperationException($"パラメータ「{parameterName}」が取得できません。");
}

if (!parameter.HasValue)
{
throw new InvalidOperationException($"パラメータ「{parameterName}」に値が設定されていません。");
}

if (parameter.StorageType != StorageType.Double)
{
throw new InvalidOperationException($"パラメータ「{parameterName}」は長さとして取得できません。");
}

// Converts the internal foot value to millimetres. For example, a stored 0.5 becomes 0.5 ×
// MmPerFt.
return parameter.AsDouble() * UnitConstants.MmPerFt;
}

public static IReadOnlyList<FamilyInstance> GetNestedFamilyInstances(FamilyInstance parentInstance)
{
ArgumentNullException.ThrowIfNull(parentInstance);

// An empty sub-component list returns an empty list immediately.
var subIds = parentInstance.GetSubComponentIds();
if (subIds.Count == 0)
{
return [];
}

var nestedInstances = new List<FamilyInstance>();
foreach (var subId in subIds)
{
// Ids that do not resolve to a FamilyInstance are skipped, so the result can be shorter than
// subIds.
if (parentInstance.Document.GetElement(subId) is FamilyInstance nestedInstance)
{
nestedInstances.Add(nestedInstance);
}
}

return nestedInstances;
}
}
