using ObteRo.Domain.Busduct;

namespace ObteRo.Domain.ConnectorComponent;

/// <summary>
/// バスダクトに接続された接続部材（ジョイナ、ユニット）を取得・削除するリポジトリ
/// </summary>
public interface IConnectorComponentRepository
{
    /// <summary>
    /// ダクトの上流側（isUpstream=true）または下流側に最初に接続された接続部材を取得する。
    /// </summary>
    ConnectorComponentEntityBase? GetFirstConnectedComponent(IDuctEntity duct, bool isUpstream);

    /// <summary>
    /// 上流ダクトから下流ダクトまでの間にある接続部材を上流から順に取得する。
    /// </summary>
    IReadOnlyList<ConnectorComponentEntityBase> GetComponentsBetween(IDuctEntity upstreamDuct, IDuctEntity downstreamDuct);

    /// <summary>接続部材を削除する。</summary>
    void Delete(ConnectorComponentEntityBase component);
}
