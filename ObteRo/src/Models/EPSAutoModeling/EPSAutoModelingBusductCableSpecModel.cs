/*
 * Holds busduct type definitions and wiring cable types as two lists, plus a read-only list of
 * model type strings; each starts empty rather than null when not initialized.
 */
using System.Collections.Generic;

namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// 母線・幹線配置に使用する母線・ケーブル型式定義モデルとする。
/// </summary>
internal sealed class EPSAutoModelingBusductCableSpecModel
{
    public List<EPSAutoModelingCableSpecificationModel> CableSpecifications { get; init; } = new();

    public List<EPSAutoModelingWiringCableTypeModel> WiringCableType { get; init; } = new();
}

/// <summary>
/// 母線ダクト配置で扱うモデル型式の設定を表すモデル。
/// </summary>
internal sealed class EPSAutoModelingBusductModelSettings
{
    public IReadOnlyList<string> ModelTypes { get; init; } = [];
}
