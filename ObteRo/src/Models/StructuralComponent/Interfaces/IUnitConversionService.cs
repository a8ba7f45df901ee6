/*
 * Unit conversion service contract: check a context is convertible, pick a Start or Middle mode,
 * then convert.
 */
using ObteRo.Models.StructuralComponent;

namespace ObteRo.Models.StructuralComponent.Interfaces;

/// <summary>
/// ユニット配線の変換を担うサービスのインターフェース
/// </summary>
internal interface IUnitConversionService
{
    void ConvertUnit(UnitConversionContext context);
    UnitConversionMode DetermineUnitMode();
    bool IsConvertible(UnitConversionContext context);
}

internal enum UnitConversionMode
{
    Start,
    Middle
}
