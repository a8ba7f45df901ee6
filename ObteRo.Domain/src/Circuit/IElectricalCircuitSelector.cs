using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Circuit;

/// <summary>
/// 画面上で回路を選択させるセレクタ
/// </summary>
public interface IElectricalCircuitSelector
{
    /// <summary>選択セッションを開始し、回路経路を表示する。</summary>
    void BeginSession(IReadOnlyDictionary<ElementIdValueObject, CircuitPathValueObject> circuitPaths);

    /// <summary>回路を選択させる。キャンセル時は null。</summary>
    CircuitEntity? SelectCircuit();

    /// <summary>選択セッションを終了する。</summary>
    void EndSession();
}
