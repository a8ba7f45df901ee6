/*
 * Turns a cursor end point into a route preview for stretch and route operations. The setter
 * methods store a source connector, the upstream and downstream components, the preview source
 * element ids, the selected ducts and the between components in fields. The three Create methods
 * read those fields to pick a strategy, and fall back to the routing service's current source
 * connector when no stretch connector is set. Family-based previews come from
 * StretchRouteFamilyPreviewService, lightweight shapes from DisplayOnlyPreviewDirectShapeService,
 * and stretch paths from IStretchPathBuilder. Failure returns a PreviewGroupInfo with
 * InvalidElementId and an empty set instead of throwing.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Routing;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StretchRouting;
using ObteRo.Infrastructure.Face;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Infrastructure.Routing
{
    /// <summary>
    /// Stretch用のルートPreviewを生成するクラス
    /// コネクタ作成Commandではない
    /// </summary>
    public class StretchRoutePreviewCreator : IStretchPreviewSourceSetter
    {
        /// <summary>
        /// Cut-off below which the cursor counts as sitting on the stretch start; only the snapped
        /// path uses it, while the other paths rely on IsZero.
        /// </summary>
        private const double MinimumStretchDistance = 1e-9;

        private readonly RoutingCoordinationApplicationService _routingService;
        private readonly IStretchPathBuilder _stretchPathBuilder;
        private readonly StretchRouteFamilyPreviewService _familyPreviewService;
        private readonly DisplayOnlyPreviewDirectShapeService _displayOnlyPreviewDirectShapeService;

        /// <summary>
        /// Null until SetSourceConnector is called; when non-null it selects a stretch branch in
        /// every Create method.
        /// </summary>
        private ConnectorEntity? _sourceConnector;
        /// <summary>
        /// The last element's secondary connector origin is the start of each stretch offset, so an
        /// empty list makes the [^1] index throw.
        /// </summary>
        private IReadOnlyList<ConnectorComponentEntityBase>? _upstreamComponents;
        private IReadOnlyList<ConnectorComponentEntityBase>? _downstreamComponents;
        /// <summary>
        /// Read only by CreateDisplayOnlyPreview; an empty list is treated the same as an unset
        /// one.
        /// </summary>
        private IReadOnlyList<ElementIdValueObject>? _previewSourceElementIds;
        /// <summary>
        /// Only consulted by BuildStretchPathForCurrentContext, and only when it holds at least two
        /// ducts.
        /// </summary>
        private IReadOnlyList<RoutingBusductEntity>? _selectedDucts;
        private IReadOnlyList<ConnectorComponentEntityBase>? _betweenComponents;
        /// <summary>
        /// Kept in step with the family preview service by SetRouteAllocationEnabled;
        /// ClearStretchContext does not reset it.
        /// </summary>
        private bool _isRouteAllocationEnabled = true;

        /// <summary>
        /// The document is not stored here; it is handed to the two preview services built below,
        /// so every preview is created against that document.
        /// </summary>
        public StretchRoutePreviewCreator(
            Document document,
            RoutingCoordinationApplicationService routingService,
            BusductApplicationService busductApplicationService,
            ConnectorComponentApplicationService connectorComponentService,
            IStretchPathBuilder stretchPathBuilder)
        {
            // All arguments are checked before any service is built, so a null argument fails
            // before a half-built instance exists.
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(routingService);
            ArgumentNullException.ThrowIfNull(busductApplicationService);
            ArgumentNullException.ThrowIfNull(connectorComponentService);
            ArgumentNullException.ThrowIfNull(stretchPathBuilder);

            _routingService = routingService;
            _stretchPathBuilder = stretchPathBuilder;
            _familyPreviewService = new StretchRouteFamilyPreviewService(
                document,
                routingService,
                busductApplicationService,
                connectorComponentService);
            _displayOnlyPreviewDirectShapeService = new DisplayOnlyPreviewDirectShapeService(document);
        }

        /// <summary>
        /// コネクタをセットする（Stretch用のソースコネクタ）
        /// </summary>
        public void SetSourceConnector(ConnectorEntity connector)
        {
            // There is no null check here, so passing null clears only the connector and leaves
            // the rest of the context in place.
            _sourceConnector = connector;
        }

        /// <summary>
        /// Stretchコンテキスト（上流・下流コンポーネント）をセットする
        /// </summary>
        public void SetStretchContext(
            IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
            IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents)
        {
            ArgumentNullException.ThrowIfNull(upstreamComponents);
            ArgumentNullException.ThrowIfNull(downstreamComponents);

            // Both lists must be set, together with a source connector, for the stretch duct
            // branches to run.
            _upstreamComponents = upstreamComponents;
            _downstreamComponents = downstreamComponents;
        }

        /// <summary>
        /// Preview 非表示検索用に、接続元要素の ElementId 一覧を保持する
        /// </summary>
        public void SetPreviewSourceElements(IReadOnlyList<ElementIdValueObject> elementIds)
        {
            ArgumentNullException.ThrowIfNull(elementIds);
            _previewSourceElementIds = elementIds;
        }

        public void SetRouteAllocationEnabled(bool isEnabled)
        {
            _isRouteAllocationEnabled = isEnabled;
            // The flag is also pushed into the family service, so its next preview reflects the
            // change without another call.
            _familyPreviewService.IsRouteAllocationEnabled = isEnabled;
        }

        /// <summary>
        /// Stretchダクトコンテキスト（選択ダクト・間コンポーネント）をセットする
        /// </summary>
        public void SetStretchDuctContext(
            IReadOnlyList<RoutingBusductEntity> selectedDucts,
            IReadOnlyList<ConnectorComponentEntityBase> betweenComponents)
        {
            ArgumentNullException.ThrowIfNull(selectedDucts);
            ArgumentNullException.ThrowIfNull(betweenComponents);

            _selectedDucts = selectedDucts;
            _betweenComponents = betweenComponents;
        }

        /// <summary>
        /// Stretch コンテキストをクリアする
        /// </summary>
        public void ClearStretchContext()
        {
            // After this, each Create method falls back to the routing service's current source
            // connector; the route allocation flag is left as it was.
            _sourceConnector = null;
            _upstreamComponents = null;
            _downstreamComponents = null;
            _previewSourceElementIds = null;
            _selectedDucts = null;
            _betweenComponents = null;
        }

        /// <summary>
        /// Previewを生成する（PreviewManagerから呼ばれる）
        /// Stretchの場合はconnectorを使用して生成
        /// </summary>
        public PreviewGroupInfo CreatePreview(XYZ end)
        {
            PositionValueObject endPos = GeometryConverter.ToPositionValueObject(end);

            // Stretch + Duct モード（Pattern D: connector あり + コンテキストあり）
            if (_sourceConnector != null && _upstreamComponents != null && _downstreamComponents != null)
            {
                // This check must come before the connector-only branch, because a set connector
                // alone would also match that branch and the context would be skipped.
                return CreateSnappedStretchPathPreview(_sourceConnector, endPos, _upstreamComponents, _downstreamComponents);
            }

            // Stretch モード（Pattern A: connector あり + コンテキスト無し）
            if (_sourceConnector != null)
            {
                // A connector without upstream and downstream context gets a simple stretch from
                // the connector toward the cursor.
                return _familyPreviewService.CreateSimpleStretchPreview(_sourceConnector, endPos);
            }

            // 現在のルーティング元コネクタからルートPreviewを作成（Routeコマンド用）
            ConnectorEntity? currentSource = _routingService.CurrentSourceConnector;
            // Without a stretch connector, the Route command's current source connector drives the
            // preview.
            if (currentSource != null)
            {
                return _familyPreviewService.CreateRoutePreview(currentSource, endPos);
            }

            // デフォルト（例外を投げずにPreview作成失敗として返す）
            return new PreviewGroupInfo(ElementId.InvalidElementId, new HashSet<ElementId>());
        }

        /// <summary>
        /// realtime stretch 用の軽量 preview を生成する
        /// Document を書き換えず、Revit 標準 preview に fallback できる admission を返す
        /// </summary>
        public PreviewGroupInfo CreateDisplayOnlyPreview(XYZ end)
        {
            PositionValueObject endPos = GeometryConverter.ToPositionValueObject(end);
            // A connector set for stretch takes precedence over the routing service's current
            // source.
            ConnectorEntity? sourceConnector = _sourceConnector ?? _routingService.CurrentSourceConnector;
            if (sourceConnector != null &&
                _previewSourceElementIds != null &&
                _previewSourceElementIds.Count > 0)
            {
                // The translation runs from the connector origin to the cursor; for example, an
                // origin of (0,0,0) and an end of (3,0,4) moves the copied geometry by (3,0,4).
                DirectionValueObject translationDirection = new(
                    endPos.X - sourceConnector.Origin.X,
                    endPos.Y - sourceConnector.Origin.Y,
                    endPos.Z - sourceConnector.Origin.Z);
                // A zero translation skips the moved-geometry attempt, because it would only
                // duplicate the original in place.
                if (!translationDirection.IsZero())
                {
                    PreviewGroupInfo movedOriginalGeometryPreview =
                        _displayOnlyPreviewDirectShapeService.CreateMovedOriginalGeometryPreview(
                            _previewSourceElementIds,
                            translationDirection);
                    // The moved copy is used only if it produced elements; otherwise control falls
                    // through to the path-based previews.
                    if (movedOriginalGeometryPreview.ElementIds.Count > 0)
                    {
                        return movedOriginalGeometryPreview;
                    }
                }
            }

            // Next choice is the stretch builder's path drawn as lightweight lines, using the raw
            // offset rather than a snapped one.
            if (_sourceConnector != null && _upstreamComponents != null && _downstreamComponents != null)
            {
                return CreateDisplayOnlyStretchPathPreview(endPos, _upstreamComponents, _downstreamComponents);
            }

            if (sourceConnector != null)
            {
                // Last resort with a source is a straight two-point segment from the connector
                // origin to the cursor.
                return _displayOnlyPreviewDirectShapeService.CreatePathPreview(
                    new[]
                    {
                        sourceConnector.Origin,
                        endPos
                    });
            }

            return new PreviewGroupInfo(ElementId.InvalidElementId, new HashSet<ElementId>());
        }

        /// <summary>
        /// commit 直前の display-only overlay preview を生成する
        /// 通常 preview と同じ軽量 DirectShape を使い、transaction 開始前に画面上の成形を済ませる
        /// どうしても作れない場合は従来の realtime display-only 経路へ fallback する
        /// </summary>
        public PreviewGroupInfo CreateDisplayOnlyCommittedPreview(XYZ end)
        {
            PositionValueObject endPos = GeometryConverter.ToPositionValueObject(end);

            if (_sourceConnector != null && _upstreamComponents != null && _downstreamComponents != null)
            {
                // Builds the full family-based temporary preview first, then copies it to
                // display-only shapes, so the screen shows the final shape before any transaction
                // starts.
                PreviewGroupInfo committedPreview = CreateCommittedStretchPathPreview(
                    endPos,
                    _upstreamComponents,
                    _downstreamComponents);
                PreviewGroupInfo displayOnlyCommittedPreview =
                    _displayOnlyPreviewDirectShapeService.CopyTemporaryPreviewToDisplayOnly(committedPreview);
                // An empty copy falls back to the realtime display-only stretch path for the same
                // end point.
                return displayOnlyCommittedPreview.ElementIds.Count > 0
                    ? displayOnlyCommittedPreview
                    : CreateDisplayOnlyStretchPathPreview(endPos, _upstreamComponents, _downstreamComponents);
            }

            if (_sourceConnector != null)
            {
                // Same copy-then-fallback pattern for a connector without stretch context; the
                // fallback is a straight segment from the connector origin.
                PreviewGroupInfo simpleCommittedPreview = _familyPreviewService.CreateSimpleStretchPreview(_sourceConnector, endPos);
                PreviewGroupInfo displayOnlyCommittedPreview =
                    _displayOnlyPreviewDirectShapeService.CopyTemporaryPreviewToDisplayOnly(simpleCommittedPreview);
                return displayOnlyCommittedPreview.ElementIds.Count > 0
                    ? displayOnlyCommittedPreview
                    : _displayOnlyPreviewDirectShapeService.CreatePathPreview(
                        new[]
                        {
                            _sourceConnector.Origin,
                            endPos
                        });
            }

            ConnectorEntity? currentSource = _routingService.CurrentSourceConnector;
            // With neither a stretch connector nor a routing source, nothing can be drawn, so the
            // failure value is returned.
            if (currentSource == null)
            {
                return new PreviewGroupInfo(ElementId.InvalidElementId, new HashSet<ElementId>());
            }

            PreviewGroupInfo routeCommittedPreview =
                _familyPreviewService.CreateRoutePreview(currentSource, endPos);
            PreviewGroupInfo displayOnlyRouteCommittedPreview =
                _displayOnlyPreviewDirectShapeService.CopyTemporaryPreviewToDisplayOnly(routeCommittedPreview);
            // The route command's preview follows the same copy-then-fallback rule as the stretch
            // branches.
            return displayOnlyRouteCommittedPreview.ElementIds.Count > 0
                ? displayOnlyRouteCommittedPreview
                : _displayOnlyPreviewDirectShapeService.CreatePathPreview(
                    new[]
                    {
                        currentSource.Origin,
                        endPos
                    });
        }

        /// <summary>
        /// Stretch duct mode: endPos を connector 方向にスナップし、
        /// StretchPathBuilder でダクト長さベースのパスを構築してコンポーネント付きの Preview を生成する
        /// </summary>
        private PreviewGroupInfo CreateSnappedStretchPathPreview(
            ConnectorEntity sourceConnector,
            PositionValueObject endPos,
            IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
            IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents)
        {
            // Distance is measured from the end of the upstream chain, not from the source
            // connector origin.
            PositionValueObject subEnd = upstreamComponents[^1].SecondaryConnector.Origin;
            double requestedDistance = subEnd.DistanceTo(endPos);
            // If the cursor is effectively on the chain end, there is no direction to snap, so the
            // failure value is returned.
            if (requestedDistance < MinimumStretchDistance)
            {
                return new PreviewGroupInfo(ElementId.InvalidElementId, new HashSet<ElementId>());
            }

            // connector 方向にスナップして方向を補正
            DirectionValueObject rawDirection = new(endPos.X - subEnd.X, endPos.Y - subEnd.Y, endPos.Z - subEnd.Z);
            // Only the direction is snapped; the length is kept, so the snapped offset keeps the
            // cursor distance when the connector's axes are unit vectors.
            DirectionValueObject snappedDirection = SnapToClosestAxis(sourceConnector, rawDirection);
            // For example, a raw offset of (3,1,0) has length about 3.162; if it snaps to +X, the
            // offset becomes about (3.162,0,0).
            DirectionValueObject snappedOffset = new(
                snappedDirection.X * requestedDistance,
                snappedDirection.Y * requestedDistance,
                snappedDirection.Z * requestedDistance);

            // StretchPathBuilder で構築（ダクト長さベース）
            StretchPathValueObject path = _stretchPathBuilder.BuildPath(
                upstreamComponents,
                downstreamComponents,
                snappedOffset,
                null,
                false,
                false);

            // An invalid path yields the failure value and the family service is not called.
            if (!path.IsValid)
            {
                return new PreviewGroupInfo(ElementId.InvalidElementId, new HashSet<ElementId>());
            }

            // 完成パスから Preview ルートを生成
            return _familyPreviewService.CreateRouteFromPath(path, upstreamComponents, downstreamComponents);
        }

        /// <summary>
        /// Unlike the snapped preview, this uses the raw cursor offset and the selected-duct
        /// context, so the committed shape follows the cursor exactly.
        /// </summary>
        private PreviewGroupInfo CreateCommittedStretchPathPreview(
            PositionValueObject endPos,
            IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
            IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents)
        {
            PositionValueObject subEnd = upstreamComponents[^1].SecondaryConnector.Origin;
            DirectionValueObject offset = new(endPos.X - subEnd.X, endPos.Y - subEnd.Y, endPos.Z - subEnd.Z);
            // A zero offset yields the failure value and no builder call is made.
            if (offset.IsZero())
            {
                return new PreviewGroupInfo(ElementId.InvalidElementId, new HashSet<ElementId>());
            }

            StretchPathValueObject path = BuildStretchPathForCurrentContext(
                upstreamComponents,
                downstreamComponents,
                offset);

            if (!path.IsValid)
            {
                return new PreviewGroupInfo(ElementId.InvalidElementId, new HashSet<ElementId>());
            }

            // The resulting family preview is temporary; CreateDisplayOnlyCommittedPreview copies
            // it to display-only shapes.
            return _familyPreviewService.CreateRouteFromPath(path, upstreamComponents, downstreamComponents);
        }

        /// <summary>
        /// Builds the same path as the committed preview but draws only its points as lightweight
        /// shapes, with no family instances.
        /// </summary>
        private PreviewGroupInfo CreateDisplayOnlyStretchPathPreview(
            PositionValueObject endPos,
            IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
            IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents)
        {
            PositionValueObject subEnd = upstreamComponents[^1].SecondaryConnector.Origin;
            DirectionValueObject offset = new(endPos.X - subEnd.X, endPos.Y - subEnd.Y, endPos.Z - subEnd.Z);
            if (offset.IsZero())
            {
                return new PreviewGroupInfo(ElementId.InvalidElementId, new HashSet<ElementId>());
            }

            StretchPathValueObject path = BuildStretchPathForCurrentContext(
                upstreamComponents,
                downstreamComponents,
                offset);

            if (!path.IsValid)
            {
                return new PreviewGroupInfo(ElementId.InvalidElementId, new HashSet<ElementId>());
            }

            // The path's points are drawn in order as the preview polyline.
            return _displayOnlyPreviewDirectShapeService.CreatePathPreview(path.Points);
        }

        private StretchPathValueObject BuildStretchPathForCurrentContext(
            IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
            IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents,
            DirectionValueObject direction)
        {
            // The duct context needs at least two selected ducts, because the first and the last
            // duct are each tested; with fewer, the plain build below is used.
            if (_selectedDucts != null && _selectedDucts.Count >= 2)
            {
                // A missing between list is passed as empty instead of null.
                IReadOnlyList<ConnectorComponentEntityBase> betweenComponents = _betweenComponents
                                                                                ?? Array.Empty<ConnectorComponentEntityBase>();
                // Each end duct is flagged by whether its axis is parallel to the offset; for
                // example, a duct along X with an offset of (2,0,0) gives true.
                bool firstDuctParallel = _selectedDucts[0].GetAxisDirection().IsParallelTo(direction);
                bool lastDuctParallel = _selectedDucts[^1].GetAxisDirection().IsParallelTo(direction);

                return _stretchPathBuilder.BuildPath(
                    upstreamComponents,
                    downstreamComponents,
                    direction,
                    betweenComponents,
                    firstDuctParallel,
                    lastDuctParallel);
            }

            // Same call as in the snapped preview: no between components and both flags false.
            return _stretchPathBuilder.BuildPath(
                upstreamComponents,
                downstreamComponents,
                direction,
                null,
                false,
                false);
        }

        /// <summary>
        /// 方向ベクトルを connector の直交座標系(Direction, P2, planeNormal)にスナップしてクリーンな軸方向に補正
        /// </summary>
        private static DirectionValueObject SnapToClosestAxis(ConnectorEntity connector, DirectionValueObject direction)
        {
            DirectionValueObject axis = connector.Direction;
            DirectionValueObject up = connector.PlaneNormal;
            // The third axis is the cross product of Direction and PlaneNormal, so together the
            // three form the connector's local frame.
            DirectionValueObject right = axis.CrossProduct(up);

            // Each dot product measures how far the direction leans along one axis; the largest
            // absolute value picks the axis.
            double dotUp = direction.DotProduct(up);
            double dotRight = direction.DotProduct(right);
            double dotAxis = direction.DotProduct(axis);

            double absUp = Math.Abs(dotUp);
            double absRight = Math.Abs(dotRight);
            double absAxis = Math.Abs(dotAxis);

            // Ties favour up first, then right, then the connector axis. For example, with axis
            // (1,0,0) and up (0,0,1), right is (0,-1,0); the direction (1,2,0) gives dots of 0, -2
            // and 1, so the result is right negated, (0,1,0).
            if (absUp >= absRight && absUp >= absAxis)
            {
                // A dot of exactly zero returns the positive axis.
                return dotUp >= 0 ? up : up.Negate();
            }

            if (absRight >= absUp && absRight >= absAxis)
            {
                return dotRight >= 0 ? right : right.Negate();
            }

            return dotAxis >= 0 ? axis : axis.Negate();
        }
    }
}
