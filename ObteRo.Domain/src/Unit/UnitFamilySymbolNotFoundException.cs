using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Unit;

/// <summary>
/// FamilySymbol検索失敗
/// </summary>
/// <param name="model">検索に使用したモデル</param>
/// <param name="shape">検索に使用した形状</param>
public sealed class UnitFamilySymbolNotFoundException(ComponentModel model, ComponentShape shape)
    : UnitCreationFallbackException($"FamilySymbolが見つかりません: model={model}, shape={shape}")
{
}
