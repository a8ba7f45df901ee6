/*
 * Reads the bus duct wiring system from the parameter named by WiringSystemParameterName, reached
 * either from a placed FamilyInstance or from its FamilySymbol. Each public method throws on a
 * null argument, gets the parameter through RevitParameterReader and passes it to
 * ParseWiringSystem, so both sources share one conversion. A missing parameter, or an
 * ArgumentException raised while reading the text or creating the value, produces null instead of
 * an exception.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Instance;

namespace ObteRo.Infrastructure.StructuralComponent;

/// <summary>
/// バスダクトの配電方式を読み取るクラス
/// </summary>
public static class WiringSystemReader
{
    /// <summary>
    /// Name of the parameter read by both lookups; changing it changes which parameter every call
    /// in this class reads.
    /// </summary>
    private const string WiringSystemParameterName = "配電方式";

    /// <summary>
    /// FamilyInstanceから配電方式を取得
    /// </summary>
    /// <param name="familyInstance">バスダクトのFamilyInstance</param>
    /// <returns>配電方式、取得できない場合はnull</returns>
    public static WiringSystemValueObject? GetWiringSystemFromFamilyInstance(FamilyInstance familyInstance)
    {
        if (familyInstance == null)
            throw new ArgumentNullException(nameof(familyInstance));

        var parameter = RevitParameterReader.GetTypeParameter(familyInstance, WiringSystemParameterName);
        return ParseWiringSystem(parameter);
    }

    /// <summary>
    /// FamilySymbolから配電方式を取得
    /// </summary>
    /// <param name="familySymbol">バスダクトのFamilySymbol</param>
    /// <returns>配電方式、取得できない場合はnull</returns>
    public static WiringSystemValueObject? GetWiringSystemFromFamilySymbol(FamilySymbol familySymbol)
    {
        if (familySymbol == null)
            throw new ArgumentNullException(nameof(familySymbol));

        var parameter = RevitParameterReader.GetTypeParameter(familySymbol, WiringSystemParameterName);
        return ParseWiringSystem(parameter);
    }

    /// <summary>
    /// Parameterから配電方式を解析
    /// </summary>
    /// <param name="parameter">配電方式が格納されているParameter</param>
    /// <returns>配電方式、取得できない場合はnull</returns>
    private static WiringSystemValueObject? ParseWiringSystem(Parameter? parameter)
    {
        if (parameter == null)
            return null;

        try
        {
            string? wiringSystemText = RevitParameterReader.GetParameterText(parameter);
            // Null text becomes an empty string, so the constructor always receives a non-null
            // string and decides whether an empty wiring system is valid; an ArgumentException
            // from it is turned into null by the catch below.
            return new WiringSystemValueObject(wiringSystemText ?? string.Empty);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
