using Autodesk.Revit.DB;

namespace ObteRo.Extensions;

/// <summary>
/// ファミリインスタンスのパラメータ操作用の拡張メソッド。
/// </summary>
public static class FamilyInstanceExtensions
{
    /// <summary>
    /// Sets a numeric instance parameter in Revit internal units (feet for lengths). A missing
    /// parameter is skipped.
    /// </summary>
    public static void SetNumericParameter(this FamilyInstance familyInstance, string parameterName, double value)
    {
        familyInstance.LookupParameter(parameterName)?.Set(value);
    }
}
