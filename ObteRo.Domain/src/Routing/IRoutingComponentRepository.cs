/*
 * Gets routing components by user selection or by element id, with or without a connector
 * requirement, and sets a component's outdoor flag.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Routing;

public interface IRoutingComponentRepository
{
    // Revit画面でコネクターを選択し、選択したコネクターを持つコンポーネントを返す
    IRoutingComponent SelectRoutingComponent();

    // コネクター制限なしで空間上の任意の位置からコンポーネントを選択する。
    (IRoutingComponent Component, PositionValueObject PickedPosition) SelectRoutingComponentRegardlessOfConnector();

    // Revit画面でコンポーネントを複数選択し、選択したコンポーネントのコレクションを返す
    IReadOnlyList<IRoutingComponent> SelectRoutingComponents();

    // コネクター制限なしで指定したElementIdに対応するコンポーネントを返す
    IRoutingComponent FindRoutingComponentRegardlessOfConnector(ElementIdValueObject elementId);

    /// <summary>
    /// Writes the given bool as the component's outdoor setting.
    /// </summary>
    void SetOutdoorParameter(IRoutingComponent component, bool isOutdoor);
}
