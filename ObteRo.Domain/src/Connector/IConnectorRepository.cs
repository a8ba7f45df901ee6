using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Connector;

/// <summary>
/// コネクタ操作のリポジトリ
/// </summary>
public interface IConnectorRepository
{
    /// <summary>2つのコネクタを接続する。</summary>
    void Connect(ConnectorEntity source, ConnectorEntity target);

    /// <summary>指定位置に最も近い未接続のコネクタを取得する。</summary>
    ConnectorEntity? GetNearestConnector(ElementIdValueObject elementId, PositionValueObject selectedPoint);

    /// <summary>プライマリコネクタとセカンダリコネクタを取得する。</summary>
    (ConnectorEntity primary, ConnectorEntity secondary)? GetPrimaryAndSecondaryConnectors(ElementIdValueObject elementId);

    /// <summary>指定コネクタに接続されているコネクタを取得する。</summary>
    ConnectorEntity? GetConnectedConnector(ConnectorEntity connector);
}
