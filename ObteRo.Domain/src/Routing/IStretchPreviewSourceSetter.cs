/*
 * Feeds the stretch preview its inputs: the source connector, the upstream and downstream
 * components, the source element ids, the selected ducts with their between components, and a
 * route-allocation switch. ClearStretchContext drops the stretch context.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Routing;

// ストレッチのプレビュー表示に利用するオブジェクトの設定を行う
public interface IStretchPreviewSourceSetter
{
    void SetSourceConnector(ConnectorEntity connector);

    void SetStretchContext(IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents, IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents);

    void SetPreviewSourceElements(IReadOnlyList<ElementIdValueObject> elementIds);

    void SetRouteAllocationEnabled(bool isEnabled);

    void SetStretchDuctContext(IReadOnlyList<RoutingBusductEntity> selectedDucts, IReadOnlyList<ConnectorComponentEntityBase> betweenComponents);

    void ClearStretchContext();
}
