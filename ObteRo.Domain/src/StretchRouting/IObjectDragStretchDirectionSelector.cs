/*
 * Runs a drag session in which the user chooses a stretch direction while a preview is shown.
 * Start and SelectDirection take the same inputs: a base point, the preview source connector, the
 * upstream, downstream and between components, the preview element ids, the selected ducts and the
 * allowed directions. Confirm and Cancel, and CompleteSession and CancelSession, are two separate
 * pairs of end calls. SessionCanceled notifies listeners, and CurrentDirection, HasDirection and
 * IsRunning expose the session state.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.ConnectorComponent;

namespace ObteRo.Domain.StretchRouting;

// 方向選択ドラッグセッション中にプレビューを表示できるようにRevit Toolbar側から利用する
public interface IObjectDragStretchDirectionSelector
{
    /// <summary>
    /// A plain Action event with no arguments, so handlers learn only that a cancel happened.
    /// </summary>
    event Action SessionCanceled;

    void Start(
        PositionValueObject basePoint,
        ConnectorEntity previewSourceConnector,
        IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
        IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents,
        IReadOnlyList<ElementIdValueObject> previewSourceElementIds,
        IReadOnlyList<RoutingBusductEntity> selectedDucts,
        IReadOnlyList<ConnectorComponentEntityBase> betweenComponents,
        IReadOnlyList<DirectionValueObject> allowedDirections);

    /// <summary>
    /// Unlike Start, which returns nothing, this returns the chosen direction.
    /// </summary>
    DirectionValueObject SelectDirection(
        PositionValueObject basePoint,
        ConnectorEntity previewSourceConnector,
        IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
        IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents,
        IReadOnlyList<ElementIdValueObject> previewSourceElementIds,
        IReadOnlyList<RoutingBusductEntity> selectedDucts,
        IReadOnlyList<ConnectorComponentEntityBase> betweenComponents,
        IReadOnlyList<DirectionValueObject> allowedDirections);

    void Confirm();

    void Cancel();

    void CompleteSession();

    void CancelSession();

    DirectionValueObject CurrentDirection { get; }

    bool HasDirection { get; }

    bool IsRunning { get; }
}
