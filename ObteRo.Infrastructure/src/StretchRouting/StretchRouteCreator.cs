/*
 * Builds real busduct and joiner components from a stretch path. Consecutive points that coincide
 * within tolerance are merged first. Each remaining leg is then split by the segmentation domain
 * service into pieces no longer than the stretch maximum, and an "HD" busduct is created for each
 * piece. Joiners are inserted between legs and wherever a segment asks for one. Each new busduct's
 * secondary connector becomes the source for the next piece, and the last busduct is
 * length-adjusted so that it ends at the end connector's origin.
 */
using System.Collections.Generic;
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Routing;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Infrastructure.StretchRouting;

/// <summary>
/// StretchPathValueObject から実際の構成部材を作成
/// </summary>
public class StretchRouteCreator : IStretchRouteCreator
{
    /// <summary>
    /// 3 m expressed in feet (3 / 0.3048).
    /// </summary>
    private const double DefaultStretchSegmentMaxLengthFt = 9.84251968503937; // 3m
    private readonly BusductApplicationService _busductService;
    private readonly ConnectorComponentApplicationService _connectorService;
    private readonly RoutingCoordinationApplicationService _routingCoordinationService;

    public StretchRouteCreator(
        BusductApplicationService busductService,
        ConnectorComponentApplicationService connectorService,
        RoutingCoordinationApplicationService routingCoordinationService)
    {
        ArgumentNullException.ThrowIfNull(busductService);
        ArgumentNullException.ThrowIfNull(connectorService);
        ArgumentNullException.ThrowIfNull(routingCoordinationService);
        _busductService = busductService;
        _connectorService = connectorService;
        _routingCoordinationService = routingCoordinationService;
    }

    /// <summary>
    /// StretchPathValueObject から実際の構成部材を作成
    /// </summary>
    /// <param name="path">構築されたStretch経路（StretchPathValueObject）</param>
    /// <param name="startConnector">開始コネクタ（始点フェーズ時はPJの主コネクタ、終点フェーズ時は終点フェーズコネクタ）</param>
    /// <param name="endConnector">終了コネクタ（終点フェーズ時は移動後の終点）</param>
    public void CreateComponentsFromPath(
        StretchPathValueObject path,
        ConnectorEntity startConnector,
        ConnectorEntity endConnector)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(startConnector);
        ArgumentNullException.ThrowIfNull(endConnector);

        // ========== 実行用のPathを生成（重複排除）==========
        var pathPoints = path.Points;
        // A path with fewer than two points produces nothing and raises no error.
        if (pathPoints.Count < 2)
        {
            return;
        }

        // 連続する重複点を除いた座標リストを作成
        var effectivePath = CreateEffectivePath(pathPoints);
        // Merging can still leave a single point, for example [(0,0,0), (0,0,0.0005)], and then
        // nothing is built.
        if (effectivePath.Count < 2)
        {
            return;
        }

        // ========== RouteSegmentsを作成 ==========
        CreateRouteSegments(effectivePath, startConnector, endConnector);
    }

    /// <summary>
    /// 実行用のPathを生成（重複排除）
    /// </summary>
    private static List<PositionValueObject> CreateEffectivePath(
        IReadOnlyList<PositionValueObject> points)
    {
        var effectivePath = new List<PositionValueObject>();
        foreach (var point in points)
        {
            // Each point is compared only with the last kept point, so A, B, A keeps all three
            // points.
            if (effectivePath.Count == 0 ||
                !ArePositionsEqual(effectivePath[effectivePath.Count - 1], point))
            {
                effectivePath.Add(point);
            }
        }
        return effectivePath;
    }

    /// <summary>
    /// RouteSegmentを作成
    /// </summary>
    private void CreateRouteSegments(
        List<PositionValueObject> effectivePath,
        ConnectorEntity startConnector,
        ConnectorEntity endConnector)
    {
        var currentConnector = startConnector;
        RoutingBusductEntity? previousSegment = null;

        // Iteration i builds the leg from point i-1 to point i. With exactly two points, that
        // single leg is both the first leg and the last leg.
        for (int i = 1; i < effectivePath.Count; i++)
        {
            var startPoint = effectivePath[i - 1];
            var endPoint = effectivePath[i];
            bool isStartPhasePJ = i == 1;
            bool isEndPhasePJ = i == effectivePath.Count - 1;

            if (ArePositionsEqual(startPoint, endPoint))
            {
                continue;
            }

            // 前のセグメントとの間にジョイナーを追加
            if (!isStartPhasePJ && previousSegment != null)
            {
                // The joiner starts at the previous leg's last connector and is oriented by this
                // leg. The previous busduct is trimmed back to the joiner's primary connector, and
                // this leg grows from the joiner's secondary connector.
                var joiner = _connectorService.CreateJoiner(
                    previousSegment.SecondaryConnector,
                    startPoint,
                    endPoint);
                _busductService.AdjustLength(previousSegment, joiner.PrimaryConnector.Origin);
                currentConnector = joiner.SecondaryConnector;
            }

            // セグメントを配置（最終区間は終了コネクタまで）
            var segmentEndPoint = isEndPhasePJ ? endConnector.Origin : endPoint;
            // The last leg aims at the end connector's origin instead of the final path point. If
            // no busduct is placed, currentConnector carries over and the next leg gets no joiner.
            previousSegment = PlaceSegmentWithPJ(currentConnector, segmentEndPoint);
            if (previousSegment != null)
            {
                currentConnector = previousSegment.SecondaryConnector;
            }
        }

        // 終了コネクタに合わせて最後のHdの長さを再調整
        if (previousSegment != null)
        {
            // Placing the last busduct may stop short of the target, so its length is set again to
            // reach the end connector exactly.
            _busductService.AdjustLength(previousSegment, endConnector.Origin);
        }
    }

    private RoutingBusductEntity? PlaceSegmentWithPJ(ConnectorEntity sourceConnector, PositionValueObject endPoint)
    {
        // Splits the span from the source connector's origin to endPoint into pieces no longer
        // than 3 m.
        var segments = BusductSegmentationDomainService.CalculateSegments(
            sourceConnector.Origin,
            endPoint,
            DefaultStretchSegmentMaxLengthFt,
            true,
            null);

        // With no segments there is nothing to chain, and the caller's connector stays unchanged.
        if (segments.Count == 0)
        {
            return null;
        }

        RoutingBusductEntity? lastBusduct = null;
        var currentConnector = sourceConnector;

        foreach (var segment in segments)
        {
            // The first segment attaches directly to sourceConnector. Joiners are only placed
            // between busducts created in this same call.
            if (segment.RequiresPJ && lastBusduct != null)
            {
                var joiner = _connectorService.CreateJoiner(
                    lastBusduct.SecondaryConnector,
                    segment.Start,
                    segment.End);
                _busductService.AdjustLength(lastBusduct, joiner.PrimaryConnector.Origin);
                currentConnector = joiner.SecondaryConnector;
            }

            // If Create returns null, currentConnector is left as it was, and lastBusduct becomes
            // null, so the next segment skips its joiner.
            lastBusduct = _busductService.Create(currentConnector, segment.End, "HD");
            if (lastBusduct != null)
            {
                currentConnector = lastBusduct.SecondaryConnector;
            }
        }

        // Returns only the last busduct. This is null if the final Create failed, even when
        // earlier ones succeeded.
        return lastBusduct;
    }

    /// <summary>
    /// Coordinates count as equal when every axis differs by less than 0.001; for example, (0,0,0)
    /// and (0.0009,0,0) are equal.
    /// </summary>
    private static bool ArePositionsEqual(PositionValueObject a, PositionValueObject b)
        => Math.Abs(a.X - b.X) < 0.001 &&
           Math.Abs(a.Y - b.Y) < 0.001 &&
           Math.Abs(a.Z - b.Z) < 0.001;
}
