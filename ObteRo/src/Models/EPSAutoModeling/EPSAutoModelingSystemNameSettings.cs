/*
 * Holds one init-only integer limit, fixed at creation and 0 when unset.
 */
namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// 系統名の入力上限（半角換算の文字数）を表します。
/// </summary>
internal sealed class EPSAutoModelingSystemNameSettings
{
    public int MaxUnits { get; init; }
}
