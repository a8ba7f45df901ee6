/*
 * Runs an interactive Revit session in which the user drags from a base point and the cursor is
 * snapped to one of the allowed directions, while a proxy and a route preview follow it. There are
 * two entry modes. Start subscribes to Idling and returns at once; the session ends through
 * SessionCanceled or through CompleteSession/CancelSession. SelectDirection blocks on a nested
 * DispatcherFrame and then returns the direction or throws OperationCanceledException. On each
 * Idling tick, OnIdling polls Escape and the left mouse button, limits drag updates to one every
 * 40 ms, and runs each model change in its own transaction. Session fields are set by
 * InitializeSession and nulled by CleanupSession, which must run to unsubscribe Idling and delete
 * the preview elements.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ObteRo.Services.Preview;
using ObteRo.Utils;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StretchRouting;
using ObteRo.Infrastructure.Face;
using ObteRo.Infrastructure.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;

namespace ObteRo.Services.Routing.Stretch
{
    /// <summary>
    /// Object別ストレッチ方向選択UseCase。
    /// Application層はこのインターフェースだけを保持し、Revit 2026 UIApplication.Idling と Proxy描画の詳細はInfrastructureへ隠蔽する。
    /// </summary>
    public sealed class ObjectDragStretchDirectionSelector : IObjectDragStretchDirectionSelector
    {
        /// <summary>
        /// Virtual-key codes polled on every tick through NativeInput; presses and releases are
        /// found by comparing with the state from the previous tick.
        /// </summary>
        private const int VkLButton = 0x01;
        private const int VkEscape = 0x1B;
        /// <summary>
        /// Minimum gap in milliseconds between drag updates, so the proxy and route preview are
        /// rebuilt at most about 25 times per second.
        /// </summary>
        private const int UpdateIntervalMs = 40;
        private const int ViewMarginPx = 0;
        /// <summary>
        /// Signed projections smaller than this, in feet, count as no direction, both in snapping
        /// and in the ray closest-point calculation.
        /// </summary>
        private const double MinDirectionLengthFt = 0.00001;
        /// <summary>
        /// When the new proxy point is closer than this to the last drawn one, no transaction is
        /// opened and nothing is redrawn.
        /// </summary>
        private const double RedrawToleranceFt = 0.000001;

        /// <summary>
        /// Used only when RevitApi.Uiapp is null at session start.
        /// </summary>
        private readonly UIApplication _application;
        /// <summary>
        /// Preview factory called on every drag redraw; _createCommittedPreview is the one used by
        /// ShowRoutePreview.
        /// </summary>
        private readonly CreatePreviewDelegate _createDragPreview;
        private readonly CreatePreviewDelegate _createCommittedPreview;
        private readonly IStretchPreviewSourceSetter _previewSourceSetter;
        private readonly NativeInput _input;
        private readonly Stopwatch _stopwatch;

        /// <summary>
        /// The application whose Idling event this session subscribed to; CleanupSession
        /// unsubscribes from this instance and then nulls it.
        /// </summary>
        private UIApplication? _uiapp;
        private UIDocument? _uiDocument;
        private Document? _document;
        private PreviewCursorWorldService? _cursorWorldService;
        private ObjectDragStretchProxyController? _proxyController;

        private PositionValueObject? _basePoint;
        private ConnectorEntity? _previewSourceConnector;
        private IReadOnlyList<ConnectorComponentEntityBase>? _upstreamComponents;
        private IReadOnlyList<ConnectorComponentEntityBase>? _downstreamComponents;
        private IReadOnlyList<ElementIdValueObject>? _previewSourceElementIds;
        private IReadOnlyList<RoutingBusductEntity>? _selectedDucts;
        private IReadOnlyList<ConnectorComponentEntityBase>? _betweenComponents;
        private IReadOnlyList<DirectionValueObject>? _allowedDirections;
        /// <summary>
        /// Elements of the most recent route preview; they are deleted before the next preview is
        /// created and again on cleanup, so at most one preview exists.
        /// </summary>
        private PreviewGroupInfo? _routePreview;
        /// <summary>
        /// Non-null only while SelectDirection is blocking; when it is set, the finish methods stop
        /// the frame instead of cleaning up themselves.
        /// </summary>
        private DispatcherFrame? _dispatcherFrame;
        /// <summary>
        /// Proxy end point drawn last, compared against RedrawToleranceFt.
        /// </summary>
        private PositionValueObject? _lastProxyPoint;

        /// <summary>
        /// Result read by SelectDirection after the frame ends; false means canceled.
        /// </summary>
        private bool _confirmed;
        /// <summary>
        /// Set from outside by Confirm/Cancel and acted on at the next Idling tick, because model
        /// changes are made inside OnIdling.
        /// </summary>
        private bool _confirmRequested;
        private bool _cancelRequested;
        private bool _previewRequested;
        /// <summary>
        /// True while the button is held after a press over the active view.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Requests one more update after release, so the final cursor position is applied even if
        /// the throttle skipped it.
        /// </summary>
        private bool _dragUpdatePending;
        /// <summary>
        /// Set only after a proxy redraw has actually happened; both preview and confirm require
        /// it.
        /// </summary>
        private bool _hasDragged;
        private bool _initialPreviewPending;

        /// <summary>
        /// Key states from the previous tick, used for edge detection.
        /// </summary>
        private bool _lastLButton;
        private bool _lastEscape;
        private long _lastUpdateMs;

        public ObjectDragStretchDirectionSelector(
            UIApplication application,
            CreatePreviewDelegate createDragPreview,
            CreatePreviewDelegate createCommittedPreview,
            IStretchPreviewSourceSetter previewSourceSetter)
        {
            _application = application;
            _createDragPreview = createDragPreview;
            _createCommittedPreview = createCommittedPreview;
            _previewSourceSetter = previewSourceSetter;
            _input = new NativeInput();
            _stopwatch = new Stopwatch();
        }

        /// <summary>
        /// True from InitializeSession until a finish method or CleanupSession runs.
        /// </summary>
        public bool IsRunning { get; private set; }
        public event Action? SessionCanceled;
        /// <summary>
        /// Not a unit vector: it is the chosen axis scaled by the signed projection, so its length
        /// is the drag distance in feet.
        /// </summary>
        public DirectionValueObject CurrentDirection { get; private set; } = new DirectionValueObject(0, 0, 0);

        /// <summary>
        /// ドラッグ操作で方向が確定したかどうか
        /// </summary>
        public bool HasDirection => _hasDragged && !CurrentDirection.IsZero();

        /// <summary>
        /// Non-blocking entry. Any session already running is cleaned up first, without raising
        /// SessionCanceled.
        /// </summary>
        public void Start(
            PositionValueObject basePoint,
            ConnectorEntity previewSourceConnector,
            IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
            IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents,
            IReadOnlyList<ElementIdValueObject> previewSourceElementIds,
            IReadOnlyList<RoutingBusductEntity> selectedDucts,
            IReadOnlyList<ConnectorComponentEntityBase> betweenComponents,
            IReadOnlyList<DirectionValueObject> allowedDirections)
        {
            // 新 Idling セッションでは前セッションの残骸（_previewRequested/_confirmRequested/_cancelRequested 等）を
            // 進入前に確実にクリアする。
            if (IsRunning)
                CleanupSession();

            InitializeSession(basePoint, previewSourceConnector, upstreamComponents, downstreamComponents,
                              previewSourceElementIds, selectedDucts, betweenComponents, allowedDirections);

            // Subscribing only after initialization means the first tick already sees a complete
            // session.
            _uiapp!.Idling += OnIdling;
        }

        /// <summary>
        /// Blocking entry. It returns null rather than throwing when a session is already running.
        /// </summary>
        public DirectionValueObject? SelectDirection(
            PositionValueObject basePoint,
            ConnectorEntity previewSourceConnector,
            IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
            IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents,
            IReadOnlyList<ElementIdValueObject> previewSourceElementIds,
            IReadOnlyList<RoutingBusductEntity> selectedDucts,
            IReadOnlyList<ConnectorComponentEntityBase> betweenComponents,
            IReadOnlyList<DirectionValueObject> allowedDirections)
        {
            if (IsRunning)
                return null;

            InitializeSession(basePoint, previewSourceConnector, upstreamComponents, downstreamComponents,
                              previewSourceElementIds, selectedDucts, betweenComponents, allowedDirections);

            try
            {
                _dispatcherFrame = new DispatcherFrame();
                _uiapp!.Idling += OnIdling;
                // Blocks here while pumping messages, Idling included, until a finish method sets
                // Continue to false.
                Dispatcher.PushFrame(_dispatcherFrame);

                // Reached on Escape, on Cancel, and on any exception inside OnIdling; the finally
                // block still cleans up.
                if (!_confirmed) throw new OperationCanceledException();

                return CurrentDirection;
            }
            finally
            {
                // In this mode cleanup runs here rather than in the finish methods, and
                // SessionCanceled is not raised.
                CleanupSession();
            }
        }

        public void Confirm()
        {
            // Only sets a flag. ConfirmCurrentDirection may still refuse with a dialog if the user
            // has not dragged yet.
            if (IsRunning) _confirmRequested = true;
        }

        public void Cancel()
        {
            if (IsRunning) _cancelRequested = true;
        }

        public void CompleteSession()
        {
            // Finishes at once without the _hasDragged check, so a zero direction can be
            // confirmed.
            FinishSelectionImmediately(true);
        }

        public void CancelSession()
        {
            FinishSelectionImmediately(false);
        }

        private void InitializeSession(
            PositionValueObject basePoint,
            ConnectorEntity previewSourceConnector,
            IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
            IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents,
            IReadOnlyList<ElementIdValueObject> previewSourceElementIds,
            IReadOnlyList<RoutingBusductEntity> selectedDucts,
            IReadOnlyList<ConnectorComponentEntityBase> betweenComponents,
            IReadOnlyList<DirectionValueObject> allowedDirections)
        {
            ArgumentNullException.ThrowIfNull(basePoint);
            ArgumentNullException.ThrowIfNull(previewSourceConnector);
            ArgumentNullException.ThrowIfNull(upstreamComponents);
            ArgumentNullException.ThrowIfNull(downstreamComponents);
            ArgumentNullException.ThrowIfNull(previewSourceElementIds);
            ArgumentNullException.ThrowIfNull(selectedDucts);
            ArgumentNullException.ThrowIfNull(betweenComponents);
            ArgumentNullException.ThrowIfNull(allowedDirections);

            // Prefers the shared RevitApi.Uiapp over the constructor instance, so the active
            // document is read at each session start.
            _uiapp = RevitApi.Uiapp ?? _application;
            _uiDocument = _uiapp.ActiveUIDocument;
            _document = _uiDocument.Document;

            _basePoint = basePoint;
            _previewSourceConnector = previewSourceConnector;
            _upstreamComponents = upstreamComponents;
            _downstreamComponents = downstreamComponents;
            _previewSourceElementIds = previewSourceElementIds;
            _selectedDucts = selectedDucts;
            _betweenComponents = betweenComponents;
            _allowedDirections = allowedDirections;

            // The base point's Z is passed as the height for the cursor service's fallback
            // calculations.
            _cursorWorldService = new PreviewCursorWorldService(_uiDocument, _document, _input, ViewMarginPx, basePoint.Z);
            _proxyController = new ObjectDragStretchProxyController(_document);

            // 選択GUIはStretch専用のコンテキストを保持する。共通Preview Contractは変更しない。
            _previewSourceSetter.SetSourceConnector(previewSourceConnector);
            _previewSourceSetter.SetStretchContext(upstreamComponents, downstreamComponents);
            _previewSourceSetter.SetPreviewSourceElements(previewSourceElementIds);
            _previewSourceSetter.SetStretchDuctContext(selectedDucts, betweenComponents);

            CurrentDirection = new DirectionValueObject(0, 0, 0);
            _lastProxyPoint = null;
            _routePreview = null;

            _confirmed = false;
            _confirmRequested = false;
            _cancelRequested = false;
            _previewRequested = false;
            _isDragging = false;
            _dragUpdatePending = false;
            _hasDragged = false;
            // Makes the first tick draw a zero-length proxy at the base point.
            _initialPreviewPending = true;
            _lastLButton = false;
            _lastEscape = false;
            _lastUpdateMs = 0;

            IsRunning = true;
            // _lastUpdateMs is 0, so the first drag update can happen once 40 ms have passed.
            _stopwatch.Restart();
        }

        private void DrawInitialProxy()
        {
            if (_document is null || _proxyController is null || _basePoint is null)
                return;

            ExecuteTransaction("Start Object Drag Stretch Preview", () =>
            {
                // Base point to base point gives a zero-length starting proxy.
                _proxyController.DrawOrUpdate(_basePoint, _basePoint);
            });

            // Reached only if the transaction succeeded; otherwise the exception reaches
            // OnIdling's catch and the session is canceled.
            _lastProxyPoint = _basePoint;
        }

        private void OnIdling(object? sender, IdlingEventArgs e)
        {
            try
            {
                if (!IsRunning || _basePoint is null || _allowedDirections is null || _document is null
                    || _cursorWorldService is null || _proxyController is null)
                    return;

                // Asks Revit to raise Idling again promptly, which turns the handler into a
                // continuous polling loop for the whole session.
                e.SetRaiseWithoutDelay();

                // 初回Proxy描画。Idling内で実行する。
                if (_initialPreviewPending)
                {
                    DrawInitialProxy();
                    _initialPreviewPending = false;
                }

                bool escState = _input.IsKeyDown(VkEscape);
                // Only an up-to-down transition counts, and the cursor's position does not matter
                // for cancelling.
                bool escPressed = escState && !_lastEscape;
                _lastEscape = escState;

                if (escPressed || _cancelRequested)
                {
                    FinishSelection(false);
                    return;
                }

                bool lButton = _input.IsKeyDown(VkLButton);
                bool lPressed = lButton && !_lastLButton;
                bool lReleased = !lButton && _lastLButton;
                // Dragging starts only when the press happens over the active view.
                bool canDrag = _cursorWorldService.IsCursorOnActiveView();
                _lastLButton = lButton;

                if (lPressed && canDrag)
                {
                    _isDragging = true;
                }

                if (lReleased)
                {
                    // A release outside the view drops the pending final update, so the proxy
                    // stays where the last throttled update left it.
                    _dragUpdatePending = _isDragging && canDrag;
                    _isDragging = false;
                }

                long now = _stopwatch.ElapsedMilliseconds;
                // Example: ticks at 10, 30 and 45 ms; only the tick at 45 ms updates, since 45 - 0
                // >= 40. It sets _lastUpdateMs to 45, so the next update happens at 85 ms or
                // later.
                bool canUpdateByTime = now - _lastUpdateMs >= UpdateIntervalMs;
                if (canUpdateByTime)
                {
                    _lastUpdateMs = now;
                    UpdateDragPreviewIfNeeded();
                }

                if (_previewRequested)
                {
                    _previewRequested = false;
                    ShowRoutePreview();
                }

                if (_confirmRequested)
                {
                    _confirmRequested = false;
                    ConfirmCurrentDirection();
                }
            }
            catch (Exception)
            {
                // Any failure ends the session as canceled; in Start mode this also raises
                // SessionCanceled.
                FinishSelectionImmediately(false);
            }
        }

        private void UpdateDragPreviewIfNeeded()
        {
            // Outside a drag the proxy does not follow the cursor; only the single pending update
            // after release gets through.
            if (!_isDragging && !_dragUpdatePending)
                return;

            if (_basePoint is null || _allowedDirections is null || _cursorWorldService is null || _document is null || _proxyController is null)
                return;

            if (!TryResolveCurrentDirection(out var resolvedDirection))
                return;

            CurrentDirection = resolvedDirection;
            var proxyPoint = _basePoint.Translate(CurrentDirection);

            // Clears the pending flag without redrawing and without setting _hasDragged.
            if (_lastProxyPoint is not null && _lastProxyPoint.DistanceTo(proxyPoint) < RedrawToleranceFt)
            {
                _dragUpdatePending = false;
                return;
            }

            // Proxy and route preview use separate transactions; a route failure is swallowed, so
            // the proxy update stays.
            UpdateProxyPreview(_basePoint, proxyPoint);
            UpdateDragRoutePreviewSafely();

            _lastProxyPoint = proxyPoint;
            _hasDragged = true;
            _dragUpdatePending = false;
        }

        /// <summary>
        /// Tries three cursor sources in order and stops at the first one that yields a result.
        /// </summary>
        private bool TryResolveCurrentDirection(out DirectionValueObject direction)
        {
            direction = new DirectionValueObject(0, 0, 0);

            if (_basePoint is null || _allowedDirections is null || _cursorWorldService is null)
                return false;

            // まずは3D空間上のマウスレイで方向を決める。
            if (_cursorWorldService.TryGetCursorRay(out var rayOrigin, out var rayDirection))
            {
                // The ray source falls through to the next one only when the snapped result is
                // zero.
                var rayDirectionValue = SnapToAllowedDirectionFromRay(_basePoint, rayOrigin, rayDirection, _allowedDirections);
                if (!rayDirectionValue.IsZero())
                {
                    direction = rayDirectionValue;
                    return true;
                }
            }

            // レイから方向が決まらないときだけ、視点平面と操作点Z高さによる補助計算に進む。
            if (_cursorWorldService.TryGetCursorPointOnViewPlane(out var cursorWorldPoint))
            {
                var cursorPoint = new PositionValueObject(cursorWorldPoint.X, cursorWorldPoint.Y, cursorWorldPoint.Z);
                // Returns true even when the snapped result is zero, so the Z-height fallback is
                // not tried; the proxy then collapses onto the base point.
                direction = SnapToAllowedDirection(_basePoint, cursorPoint, _allowedDirections);
                return true;
            }

            if (!_cursorWorldService.TryGetCursorCenterWorld(_basePoint.Z, out var cursorWorld))
                return false;

            // Z is forced to the base height, so this fallback can only resolve horizontal axes to
            // non-zero values.
            var cursorWorldPoint2D = new PositionValueObject(cursorWorld.X, cursorWorld.Y, _basePoint.Z);
            direction = SnapToAllowedDirection(_basePoint, cursorWorldPoint2D, _allowedDirections);
            return true;
        }

        private void ShowRoutePreview()
        {
            if (_document is null || _basePoint is null)
                return;

            // Also shown when a drag occurred but the current direction has snapped back to zero.
            if (!_hasDragged || CurrentDirection.IsZero())
            {
                TaskDialog.Show("注意", "操作点をストレッチ方向へドラッグしてからプレビュー表示してください。");
                return;
            }

            try
            {
                ExecuteTransaction("Object Drag Stretch Route Preview", () =>
                {
                    UpdateRoutePreviewCore(_createCommittedPreview);
                });
            }
            catch (Exception ex)
            {
                // The error is shown and the session keeps running.
                TaskDialog.Show("プレビューエラー", ex.Message);
            }
        }

        private void UpdateProxyPreview(PositionValueObject basePoint, PositionValueObject proxyPoint)
        {
            if (_document is null || _proxyController is null)
                return;

            ExecuteTransaction("Update Object Drag Stretch Proxy", () =>
            {
                _proxyController.DrawOrUpdate(basePoint, proxyPoint);
            });
        }

        private void UpdateDragRoutePreviewSafely()
        {
            if (_document is null || CurrentDirection.IsZero())
                return;

            try
            {
                ExecuteTransaction("Update Object Drag Stretch Route Preview", () =>
                {
                    UpdateRoutePreviewCore(_createDragPreview);
                });
            }
            catch (Exception)
            {
                // Proxy移動中のルートプレビュー失敗は致命傷にしない。
            }
        }

        /// <summary>
        /// Runs inside the caller's transaction. It deletes the previous preview first, then builds
        /// a new one toward the connector origin moved by CurrentDirection.
        /// </summary>
        private void UpdateRoutePreviewCore(CreatePreviewDelegate createPreview)
        {
            if (_document is null || _previewSourceConnector is null || CurrentDirection.IsZero())
                return;

            ClearRoutePreviewCore();

            // Example: origin (10,0,0) and direction (3,0,0) give the target point (13,0,0).
            var targetPoint = _previewSourceConnector.Origin.Translate(CurrentDirection);
            _routePreview = createPreview(GeometryConverter.ToXYZ(targetPoint));
        }

        private void ConfirmCurrentDirection()
        {
            if (!_hasDragged || CurrentDirection.IsZero())
            {
                TaskDialog.Show("注意", "操作点をストレッチ方向へドラッグしてから確定してください。");
                return;
            }

            FinishSelection(true);
        }

        /// <summary>
        /// Called from OnIdling. Unlike FinishSelectionImmediately, it leaves the request flags as
        /// they are.
        /// </summary>
        private void FinishSelection(bool confirmed)
        {
            _confirmed = confirmed;
            IsRunning = false;

            // 旧同期モード (DispatcherFrame.PushFrame で SelectDirection が同期呼び出し): 互換のため従来通り
            if (_dispatcherFrame is not null)
            {
                // Returning here leaves cleanup to the finally block in SelectDirection.
                _dispatcherFrame.Continue = false;
                return;
            }

            // Start mode: cleanup runs here, and the event is raised only on cancel.
            CleanupSession();
            if (!confirmed)
                SessionCanceled?.Invoke();
        }

        private void FinishSelectionImmediately(bool confirmed)
        {
            // Start() / SelectDirection() のどちらでも入らない場合は何もしない
            if (!IsRunning && _basePoint is null)
                return;

            _confirmed = confirmed;
            // Clears pending requests so none of them acts after the session has ended.
            _cancelRequested = false;
            _confirmRequested = false;
            _previewRequested = false;

            IsRunning = false;

            // ドラッグ中の確定・キャンセルは Proxy / Preview を残さずここで終了する。
            // 旧同期モード (DispatcherFrame.PushFrame で SelectDirection が同期呼び出し): 互換のため従来通り
            if (_dispatcherFrame is not null)
            {
                _dispatcherFrame.Continue = false;
                return;
            }

            CleanupSession();
            if (!confirmed)
                SessionCanceled?.Invoke();
        }

        private void CleanupSession()
        {
            // Unsubscribing first stops any further ticks while the fields are being torn down.
            if (_uiapp is not null)
                _uiapp.Idling -= OnIdling;

            _stopwatch.Stop();
            // Must run before _document and _proxyController are nulled, since it needs both.
            ClearVisuals();
            _previewSourceSetter.ClearStretchContext();

            _basePoint = null;
            _previewSourceConnector = null;
            _upstreamComponents = null;
            _downstreamComponents = null;
            _previewSourceElementIds = null;
            _selectedDucts = null;
            _betweenComponents = null;
            _allowedDirections = null;
            _cursorWorldService = null;
            _proxyController = null;
            _dispatcherFrame = null;
            _uiapp = null;
            _uiDocument = null;
            _document = null;
            _routePreview = null;
            _initialPreviewPending = false;

            IsRunning = false;
        }

        private void ClearVisuals()
        {
            if (_document is null)
                return;

            try
            {
                // Route preview and proxy are removed in one transaction.
                ExecuteTransaction("Clear Object Drag Stretch Preview", () =>
                {
                    ClearRoutePreviewCore();
                    _proxyController?.Clear();
                });
            }
            catch (Exception)
            {
                // Cleanup Failure Must Not Block Stretch Finish.
            }
        }

        /// <summary>
        /// Each action gets its own named transaction. On an exception it rolls back only if the
        /// transaction is still started, then rethrows so the caller decides whether the failure is
        /// fatal.
        /// </summary>
        private void ExecuteTransaction(string name, System.Action action)
        {
            if (_document is null)
                return;

            using var transaction = new Transaction(_document, name);
            try
            {
                transaction.Start();
                action();
                transaction.Commit();
            }
            catch
            {
                // 部分的に作られた preview group や旧 proxy が残らないようにする。
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();

                throw;
            }
        }

        /// <summary>
        /// Deletes the group id and then each member id. DeleteElement skips ids that are no longer
        /// in the document, so ids already removed by an earlier delete cause no exception.
        /// </summary>
        private void ClearRoutePreviewCore()
        {
            if (_document is null || _routePreview is null)
                return;

            var preview = _routePreview;
            DeleteElement(preview.GroupId);
            foreach (var elementId in preview.ElementIds)
                DeleteElement(elementId);

            _routePreview = null;
        }

        private void DeleteElement(ElementId elementId)
        {
            if (_document is null || elementId == ElementId.InvalidElementId)
                return;

            if (_document.GetElement(elementId) is null)
                return;

            try
            {
                _document.Delete(elementId);
            }
            catch (Exception)
            {
                // 削除失敗は例外としては逃がさない。
            }
        }

        /// <summary>
        /// Picks the allowed axis with the largest absolute projection of the raw offset and
        /// returns that axis scaled by the signed projection. Example: offset (2,-5,0) with allowed
        /// axes (1,0,0) and (0,1,0) gives (0,-5,0). If (0,-1,0) is also allowed, its projection of
        /// 5 only ties and loses, yet the result is the same vector. On a tie the earlier axis is
        /// kept.
        /// </summary>
        private DirectionValueObject SnapToAllowedDirection(
            PositionValueObject basePoint,
            PositionValueObject cursorPoint,
            IReadOnlyList<DirectionValueObject> allowedDirections)
        {
            var rawDirection = new DirectionValueObject(
                cursorPoint.X - basePoint.X,
                cursorPoint.Y - basePoint.Y,
                cursorPoint.Z - basePoint.Z);

            if (rawDirection.IsZero())
                return new DirectionValueObject(0, 0, 0);

            DirectionValueObject? bestAxis = null;
            double bestProjection = 0;
            double bestAbsProjection = 0;

            foreach (var axis in allowedDirections)
            {
                if (axis.IsZero()) continue;

                var normalizedAxis = axis.Normalize();
                var projection = rawDirection.DotProduct(normalizedAxis);
                var absProjection = Math.Abs(projection);

                // Y / -Y のように origin から見れば逆向きに見える同一線上の2軸は、
                // 符号付き最大値ではなく距離最大＋方向保持で決める。
                if (absProjection <= bestAbsProjection)
                    continue;

                bestAxis = normalizedAxis;
                bestProjection = projection;
                bestAbsProjection = absProjection;
            }

            // A zero result means no usable axis or a drag that is too short.
            if (bestAxis is null || bestAbsProjection < MinDirectionLengthFt)
                return new DirectionValueObject(0, 0, 0);

            return new DirectionValueObject(
                bestAxis.X * bestProjection,
                bestAxis.Y * bestProjection,
                bestAxis.Z * bestProjection);
        }

        /// <summary>
        /// Same axis choice as SnapToAllowedDirection, but each projection comes from the point on
        /// the axis line nearest to the cursor ray.
        /// </summary>
        private DirectionValueObject SnapToAllowedDirectionFromRay(
            PositionValueObject basePoint,
            XYZ rayOrigin,
            XYZ rayDirection,
            IReadOnlyList<DirectionValueObject> allowedDirections)
        {
            DirectionValueObject? bestAxis = null;
            double bestProjection = 0;
            double bestAbsProjection = 0;

            var basePointXyz = GeometryConverter.ToXYZ(basePoint);

            foreach (var axis in allowedDirections)
            {
                if (axis.IsZero()) continue;

                var normalizedAxis = axis.Normalize();

                if (!TryCalculateAxisProjectionFromRay(basePointXyz, rayOrigin, rayDirection, normalizedAxis, out var projection))
                    continue;

                var absProjection = Math.Abs(projection);

                // InfiniteLine同士の最近接点。Y / -Y の同一線上対向軸でも
                // 距離最大＋方向保持で採用軸を決める。
                if (absProjection <= bestAbsProjection)
                    continue;

                bestAxis = normalizedAxis;
                bestProjection = projection;
                bestAbsProjection = absProjection;
            }

            if (bestAxis is null || bestAbsProjection < MinDirectionLengthFt)
                return new DirectionValueObject(0, 0, 0);

            return new DirectionValueObject(
                bestAxis.X * bestProjection,
                bestAxis.Y * bestProjection,
                bestAxis.Z * bestProjection);
        }

        /// <summary>
        /// Finds the closest points between the line through basePoint along the unit axis and the
        /// cursor ray line. axisParam is the parameter along the ray; projection is the signed
        /// distance along the axis from basePoint. Example: axis (1,0,0), base at the origin, ray
        /// from (5,0,10) along (0,0,-1): ad=0, ap=5, dp=-10, denom=1, axisParam=10, projection=5.
        /// </summary>
        private bool TryCalculateAxisProjectionFromRay(
            XYZ basePoint,
            XYZ rayOrigin,
            XYZ rayDirection,
            DirectionValueObject normalizedAxis,
            out double projection)
        {
            projection = 0;

            // A ray with near-zero length has no usable direction.
            if (rayDirection.GetLength() < 1e-9)
                return false;

            var axis = new XYZ(normalizedAxis.X, normalizedAxis.Y, normalizedAxis.Z);
            var ray = rayDirection.Normalize();
            var diff = rayOrigin - basePoint;

            var ad = axis.DotProduct(ray);
            var ap = axis.DotProduct(diff);
            var dp = ray.DotProduct(diff);

            // Near zero when the ray is parallel to the axis; the lines then have no single
            // closest point, so that axis is skipped.
            var denom = 1.0 - ad * ad;
            if (Math.Abs(denom) < 1e-9)
                return false;

            var axisParam = (ad * ap - dp) / denom;
            projection = ap + ad * axisParam;

            // A tiny projection counts as a failure, so that axis is ignored for this tick.
            return Math.Abs(projection) >= MinDirectionLengthFt;
        }
    }
}
