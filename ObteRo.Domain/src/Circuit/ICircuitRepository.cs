using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Circuit;

/// <summary>
/// 回路を取得するリポジトリ
/// </summary>
public interface ICircuitRepository
{
    /// <summary>全ての回路を取得する。</summary>
    IReadOnlyList<CircuitEntity> GetAllCircuits();

    /// <summary>指定回路の機器間配線経路を取得する。取得できない場合は null。</summary>
    CircuitPathValueObject? GetCircuitPath(ElementIdValueObject circuitId);
}
