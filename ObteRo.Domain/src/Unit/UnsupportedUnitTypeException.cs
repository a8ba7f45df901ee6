namespace ObteRo.Domain.Unit;

/// <summary>
/// 未対応ユニットタイプ例外
/// </summary>
/// <param name="unitType">未対応のユニットタイプ</param>
public sealed class UnsupportedUnitTypeException(UnitTypeEnum unitType)
    : UnitCreationFallbackException($"未対応のユニットタイプです: {unitType}")
{
}
