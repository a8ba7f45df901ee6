using Autodesk.Revit.DB;
using ObteRo.Models;

namespace ObteRo.Models.StructuralComponent.Interfaces;

/// <summary>
/// ユニット変換の文脈
/// </summary>
internal sealed record UnitConversionContext(
    Joiner PreviousJoiner,
    Joiner NewestJoiner,
    IBusductComponent TargetBusduct,
    XYZ SelectedPoint,
    UnitConversionMode Mode);
