/*
 * Adds stretch queries over ducts and connector components: it orders and groups the selected
 * ducts, and finds the required components and their neighbours upstream or downstream.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.ConnectorComponent;

namespace ObteRo.Domain.StretchRouting;

// ストレッチの順伸ばし/逆伸ばし配置で利用するコンポーネントの一覧を取得する
public interface IStretchComponentRepository : IConnectorComponentRepository
{
    /// <summary>
    /// Takes ducts already in order and returns them as a list of groups.
    /// </summary>
    IReadOnlyList<IReadOnlyList<RoutingBusductEntity>> GroupDuctsByDirection(IReadOnlyList<RoutingBusductEntity> orderedDucts);

    /// <summary>
    /// The return is nullable, so a caller must handle null before using the ordering.
    /// </summary>
    IReadOnlyList<RoutingBusductEntity>? GetOrderedDuctsIfContinuous(IReadOnlyList<RoutingBusductEntity> selectedDucts);

    IReadOnlyList<ConnectorComponentEntityBase> GetRequiredConnectorComponentsForStretch(IDuctEntity duct, bool isUpstream);

    /// <summary>
    /// The isUpstream flag picks the side, and the list of components already found is passed in
    /// alongside it; the result may be null.
    /// </summary>
    ConnectorComponentEntityBase? GetAdjacentStretchComponent(ConnectorComponentEntityBase component, bool isUpstream, IReadOnlyList<ConnectorComponentEntityBase> existingComponents);

    RoutingBusductEntity? GetAdjacentDuct(ConnectorComponentEntityBase component, bool isUpstream);
}
