/*
 * Holds one init-only wiring string, fixed at creation and empty when unset.
 */
namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// 配線方式定義モデル。
/// </summary>
internal sealed class EPSAutoModelingWiringCableTypeModel
{
    public string Wiring { get; init; } = string.Empty;
}
