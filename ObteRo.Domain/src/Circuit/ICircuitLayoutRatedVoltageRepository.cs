using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Circuit;

/// <summary>
/// 回路設計で選択できる定格電圧を取得するリポジトリ
/// </summary>
public interface ICircuitLayoutRatedVoltageRepository
{
    /// <summary>指定型式で選択できる定格電圧一覧を取得する。</summary>
    IReadOnlyList<RatedVoltageValueObject> GetAvailableRatedVoltages(ComponentModel model);
}
