using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Connector;

/// <summary>
/// バスダクトの作成・取得・削除を行うリポジトリ
/// </summary>
public interface IDuctRepository
{
    /// <summary>作成するバスダクトの構造パラメータを設定する。</summary>
    void SetStructuralParameters(
        ComponentModel model,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage);

    /// <summary>接続元コネクタから終点までバスダクトを作成する。</summary>
    RoutingBusductEntity? Create(ConnectorEntity newestSecondaryConnector, PositionValueObject end, string familySymbolKey);

    /// <summary>2点間にバスダクトを作成する。</summary>
    RoutingBusductEntity? CreateByTwoPoints(
        PositionValueObject start,
        PositionValueObject end,
        string familySymbolKey,
        ConnectorEntity rotationSourceConnector);

    /// <summary>バスダクトを削除する。</summary>
    void Delete(IDuctEntity entity);

    /// <summary>バスダクトの終点を指定位置に合わせて長さを調整する。</summary>
    void AdjustLength(IDuctEntity entity, PositionValueObject newEndPosition);

    /// <summary>ElementIdでバスダクトを取得する。</summary>
    IDuctEntity? FindById(
        ElementIdValueObject id,
        int selectedConnectorIndex,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent);

    /// <summary>コネクタを持つバスダクトを取得する。</summary>
    IDuctEntity? FindByConnector(ConnectorEntity connector);
}
