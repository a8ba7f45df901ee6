/*
 * Reads the bus duct material from the parameter named by MaterialParameterName, reached either
 * from a placed FamilyInstance or from its FamilySymbol. Both public methods reject a null
 * argument, look the parameter up through RevitParameterReader and pass it to ParseMaterial, so
 * the two paths differ only in which object is queried. A missing parameter, or an
 * ArgumentException raised while reading the text or building the value, yields null instead of an
 * exception.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Instance;

namespace ObteRo.Infrastructure.StructuralComponent;

/// <summary>
/// バスダクトの材質を読み取るクラス
/// </summary>
public static class BusductMaterialReader
{
    /// <summary>
    /// Parameter name used by both lookups in this class; changing it changes which parameter every
    /// call reads.
    /// </summary>
    private const string MaterialParameterName = "材質";

    /// <summary>
    /// FamilyInstanceから材質を取得
    /// </summary>
    /// <param name="familyInstance">バスダクトのFamilyInstance</param>
    /// <returns>材質、取得できない場合はnull</returns>
    public static MaterialValueObject? GetMaterialFromFamilyInstance(FamilyInstance familyInstance)
    {
        if (familyInstance == null)
            throw new ArgumentNullException(nameof(familyInstance));

        var parameter = RevitParameterReader.GetTypeParameter(familyInstance, MaterialParameterName);
        return ParseMaterial(parameter);
    }

    /// <summary>
    /// FamilySymbolから材質を取得
    /// </summary>
    /// <param name="familySymbol">バスダクトのFamilySymbol</param>
    /// <returns>材質、取得できない場合はnull</returns>
    public static MaterialValueObject? GetMaterialFromFamilySymbol(FamilySymbol familySymbol)
    {
        if (familySymbol == null)
            throw new ArgumentNullException(nameof(familySymbol));

        var parameter = RevitParameterReader.GetTypeParameter(familySymbol, MaterialParameterName);
        return ParseMaterial(parameter);
    }

    /// <summary>
    /// Parameterから材質を解析
    /// </summary>
    /// <param name="parameter">材質が格納されているParameter</param>
    /// <returns>材質、取得できない場合はnull</returns>
    private static MaterialValueObject? ParseMaterial(Parameter? parameter)
    {
        if (parameter == null)
            return null;

        try
        {
            string? materialText = RevitParameterReader.GetParameterText(parameter);
            // A null text becomes an empty string, so the constructor always receives a non-null
            // string and decides for itself whether an empty material is acceptable; if it throws
            // ArgumentException, the catch below turns that into null.
            return new MaterialValueObject(materialText ?? string.Empty);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
