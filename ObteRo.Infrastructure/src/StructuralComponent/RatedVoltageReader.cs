/*
 * Reads the bus duct rated voltage from the parameter named by VoltageParameterName, starting from
 * either a placed FamilyInstance or its FamilySymbol. Both public methods throw on a null
 * argument, obtain the parameter through RevitParameterReader and send it to ParseRatedVoltage, so
 * the conversion is shared. A missing parameter, or an ArgumentException raised while reading the
 * text or constructing the value, results in null rather than a thrown exception.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Instance;

namespace ObteRo.Infrastructure.StructuralComponent;

/// <summary>
/// バスダクトの定格電圧を読み取るクラス
/// </summary>
public static class RatedVoltageReader
{
    /// <summary>
    /// Parameter name used by both lookups; altering it changes which parameter every call in this
    /// class reads.
    /// </summary>
    private const string VoltageParameterName = "定格電圧";

    /// <summary>
    /// FamilyInstanceから定格電圧を取得
    /// </summary>
    /// <param name="familyInstance">バスダクトのFamilyInstance</param>
    /// <returns>定格電圧、取得できない場合はnull</returns>
    public static RatedVoltageValueObject? GetRatedVoltageFromFamilyInstance(FamilyInstance familyInstance)
    {
        if (familyInstance == null)
            throw new ArgumentNullException(nameof(familyInstance));

        var parameter = RevitParameterReader.GetTypeParameter(familyInstance, VoltageParameterName);
        return ParseRatedVoltage(parameter);
    }

    /// <summary>
    /// FamilySymbolから定格電圧を取得
    /// </summary>
    /// <param name="familySymbol">バスダクトのFamilySymbol</param>
    /// <returns>定格電圧、取得できない場合はnull</returns>
    public static RatedVoltageValueObject? GetRatedVoltageFromFamilySymbol(FamilySymbol familySymbol)
    {
        if (familySymbol == null)
            throw new ArgumentNullException(nameof(familySymbol));

        var parameter = RevitParameterReader.GetTypeParameter(familySymbol, VoltageParameterName);
        return ParseRatedVoltage(parameter);
    }

    /// <summary>
    /// Parameterから定格電圧を解析
    /// </summary>
    /// <param name="parameter">定格電圧が格納されているParameter</param>
    /// <returns>定格電圧、取得できない場合はnull</returns>
    private static RatedVoltageValueObject? ParseRatedVoltage(Parameter? parameter)
    {
        if (parameter == null)
            return null;

        try
        {
            string? ratedVoltageText = RevitParameterReader.GetParameterText(parameter);
            // Coalescing null to an empty string means the constructor always gets a non-null
            // string and decides alone whether an empty voltage is valid; if it throws
            // ArgumentException, the catch below returns null.
            return new RatedVoltageValueObject(ratedVoltageText ?? string.Empty);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
