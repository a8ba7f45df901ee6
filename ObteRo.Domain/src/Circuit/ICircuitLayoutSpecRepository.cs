namespace ObteRo.Domain.Circuit;

/// <summary>
/// 回路設計仕様を取得するリポジトリ
/// </summary>
public interface ICircuitLayoutSpecRepository
{
    /// <summary>全ての回路設計仕様を取得する。</summary>
    IReadOnlyList<CircuitLayoutSpecValueObject> GetAllSpecs();
}
