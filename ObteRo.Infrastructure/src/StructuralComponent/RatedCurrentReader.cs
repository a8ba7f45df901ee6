/*
 * Reads the bus duct rated current from the parameter named by RatedCurrentParameterName, reached
 * either from a placed FamilyInstance or from its FamilySymbol. Each public method throws on a
 * null argument, fetches the parameter through RevitParameterReader and passes it to
 * ParseRatedCurrent, so both routes share the same conversion. A missing parameter, or an
 * ArgumentException raised while reading the text or building the value, gives null instead of an
 * exception.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Instance;

namespace ObteRo.Infrastructure.StructuralComponent;

/// <summary>
/// バスダクトの定格電流を読み取るクラス
/// </summary>
public static class RatedCurrentReader
{
    /// <summary>
    /// Name of the parameter read by both lookups; changing it changes which parameter every call
    /// in this class reads.
    /// </summary>
    private const string RatedCurrentParameterName = "定格電流";

    /// <summary>
    /// FamilyInstanceから定格電流を取得
    /// </summary>
    /// <param name="familyInstance">バスダクトのFamilyInstance</param>
    /// <returns>定格電流、取得できない場合はnull</returns>
    public static RatedCurrentValueObject? GetRatedCurrentFromFamilyInstance(FamilyInstance familyInstance)
    {
        if (familyInstance == null)
            throw new ArgumentNullException(nameof(familyInstance));

        var parameter = RevitParameterReader.GetTypeParameter(familyInstance, RatedCurrentParameterName);
        return ParseRatedCurrent(parameter);
    }

    /// <summary>
    /// FamilySymbolから定格電流を取得
    /// </summary>
    /// <param name="familySymbol">バスダクトのFamilySymbol</param>
    /// <returns>定格電流、取得できない場合はnull</returns>
    public static RatedCurrentValueObject? GetRatedCurrentFromFamilySymbol(FamilySymbol familySymbol)
    {
        if (familySymbol == null)
            throw new ArgumentNullException(nameof(familySymbol));

        var parameter = RevitParameterReader.GetTypeParameter(familySymbol, RatedCurrentParameterName);
        return ParseRatedCurrent(parameter);
    }

    /// <summary>
    /// Parameterから定格電流を解析
    /// </summary>
    /// <param name="parameter">定格電流が格納されているParameter</param>
    /// <returns>定格電流、取得できない場合はnull</returns>
    private static RatedCurrentValueObject? ParseRatedCurrent(Parameter? parameter)
    {
        if (parameter == null)
            return null;

        try
        {
            string? ratedCurrentText = RevitParameterReader.GetParameterText(parameter);
            // Null text is replaced by an empty string, so the constructor never receives null and
            // alone decides whether an empty value is allowed; if it throws ArgumentException, the
            // catch turns that into null.
            return new RatedCurrentValueObject(ratedCurrentText ?? string.Empty);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
