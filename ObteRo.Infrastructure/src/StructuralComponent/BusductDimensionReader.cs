/*
 * Reads a busduct family instance's width and height from its type parameters and converts them
 * from Revit's internal feet to millimetres. Both public getters share one private reader, which
 * returns null instead of throwing when the parameter is absent, has no value, or is not stored as
 * a double.
 */
using ObteRo.Infrastructure.Instance;
using Autodesk.Revit.DB;

namespace ObteRo.Infrastructure.StructuralComponent;

/// <summary>
/// バスダクトの幅/高さをタイプパラメータから取得する共通リーダ
/// </summary>
public static class BusductDimensionReader
{
    private const string WidthParameterName = "幅";
    private const string HeightParameterName = "高さ";
    /// <summary>
    /// One foot is exactly 304.8 mm, so a stored width of 0.5 ft comes back as 152.4 mm.
    /// </summary>
    private const double FeetToMillimeter = 304.8d;

    public static double? GetWidthMm(FamilyInstance familyInstance)
    {
        ArgumentNullException.ThrowIfNull(familyInstance);

        return ReadLengthParameterMm(familyInstance, WidthParameterName);
    }

    public static double? GetHeightMm(FamilyInstance familyInstance)
    {
        ArgumentNullException.ThrowIfNull(familyInstance);

        return ReadLengthParameterMm(familyInstance, HeightParameterName);
    }

    private static double? ReadLengthParameterMm(FamilyInstance familyInstance, string parameterName)
    {
        var parameter = RevitParameterReader.GetTypeParameter(familyInstance, parameterName);
        // A missing parameter and an empty one are treated alike, so callers cannot tell them
        // apart from the null result.
        if (parameter == null || parameter.HasValue == false)
        {
            return null;
        }

        if (parameter.StorageType != StorageType.Double)
        {
            return null;
        }

        var valueFeet = parameter.AsDouble();
        return valueFeet * FeetToMillimeter;
    }
}
