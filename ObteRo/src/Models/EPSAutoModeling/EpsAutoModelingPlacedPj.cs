using Autodesk.Revit.DB;

namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// グリッド座標に対応するPJファミリインスタンスの再実行時の識別情報です。
/// </summary>
public sealed record EpsAutoModelingPlacedPj(
    int ColumnIndex,
    string FloorLabel,
    int? TierIndex,
    FamilyInstance Instance);
