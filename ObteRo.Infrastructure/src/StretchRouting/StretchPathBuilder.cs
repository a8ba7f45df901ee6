using System;
using System.Collections.Generic;
using System.Linq;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Infrastructure.StretchRouting;

/// <summary>
/// Upstream/Downstream/Between 점을 구성한 후 Position만 취해
/// List&lt;Position&gt;(시작→끝) 단일 StretchPath를 만든다.
/// </summary>
public class StretchPathBuilder(IStretchConnectionPointStrategyFactory strategyFactory) : IStretchPathBuilder
{
    private const double PointOnSegmentTolerance = 1e-6;

    private readonly IStretchConnectionPointStrategyFactory _strategyFactory = strategyFactory ?? throw new ArgumentNullException(nameof(strategyFactory));

    public StretchPathValueObject BuildPath(
        IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
        IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents,
        DirectionValueObject direction,
        IReadOnlyList<ConnectorComponentEntityBase>? betweenComponents = null,
        bool isUpstreamParallel = false,
        bool isDownstreamParallel = false)
    {
        ArgumentNullException.ThrowIfNull(upstreamComponents);
        ArgumentNullException.ThrowIfNull(downstreamComponents);
        ArgumentNullException.ThrowIfNull(direction);

        // These are copies, so the transfers below can remove from and insert into them without
        // changing the caller's lists.
        var betweenList = betweenComponents?.ToList() ?? [];
        var upstreamList = upstreamComponents.ToList();
        var downstreamList = downstreamComponents.ToList();

        // 병렬 이동 시 Between 컴포넌트를 Upstream/Downstream 양쪽에 추가
        if (isUpstreamParallel && betweenList.Count > 0)
        {
            // Upstream runs first, so when both flags are set it takes components from the front
            // before downstream takes from the back, and the two never take the same component.
            TransferComponentsToUpstream(betweenList, upstreamList);
        }

        if (isDownstreamParallel && betweenList.Count > 0)
        {
            TransferComponentsToDownstream(betweenList, downstreamList);
        }

        var upstreamPoints = BuildUpstreamPoints(upstreamList, direction, isUpstreamParallel);
        var downstreamPoints = BuildDownstreamPoints(downstreamList, direction, isDownstreamParallel);
        var betweenPoints = new List<StretchConnectionPointValueObject>();

        if (betweenList.Count > 0)
        {
            betweenPoints = BuildBetweenPoints(betweenList, direction);
        }

        var positions = new List<PositionValueObject>();

        // Upstream 역순 (components 순서 N-1 → 0) + Between
        upstreamPoints.Reverse();
        foreach (var p in upstreamPoints)
        {
            positions.Add(p.Position);
        }
        foreach (var p in betweenPoints)
        {
            positions.Add(p.Position);
        }
        foreach (var p in downstreamPoints)
        {
            positions.Add(p.Position);
        }

        // Upstream, Between and downstream can end and begin on the same point, so points closer
        // than 1e-6 to the one before are merged.
        return new StretchPathValueObject(RemoveConsecutiveDuplicates(positions));
    }

    private static List<PositionValueObject> RemoveConsecutiveDuplicates(List<PositionValueObject> points)
    {
        var result = new List<PositionValueObject>();
        foreach (var point in points)
        {
            // Only the last kept point is compared, so a point that returns to an earlier spot
            // after some other point is kept.
            if (result.Count == 0 || !ArePointsAlmostEqual(result[^1], point))
            {
                result.Add(point);
            }
        }

        return result;
    }

    private static bool ArePointsAlmostEqual(PositionValueObject point1, PositionValueObject point2, double tolerance = PointOnSegmentTolerance)
    {
        double dx = point1.X - point2.X;
        double dy = point1.Y - point2.Y;
        double dz = point1.Z - point2.Z;
        // Compares squared lengths so no square root is needed. The tolerance 1e-6 becomes 1e-12
        // when squared.
        return dx * dx + dy * dy + dz * dz <= tolerance * tolerance;
    }

    /// <summary>
    /// 병렬 이동 시 Between 컴포넌트를 Upstream 쪽에 추가
    /// </summary>
    private static void TransferComponentsToUpstream(List<ConnectorComponentEntityBase> betweenComponents, List<ConnectorComponentEntityBase> upstreamComponents)
    {
        // Takes components from the front of Between up to and including the first one that is not
        // a PJ (JOINT for SHV). If all are, Between is left empty.
        while (betweenComponents.Count > 0)
        {
            var component = betweenComponents[0];
            var hasPJ = component.Shape is ComponentShape.PJ or ComponentShape.JOINT;

            upstreamComponents.Insert(0, component);
            betweenComponents.RemoveAt(0);

            if (!hasPJ)
            {
                break;
            }
        }
    }

    /// <summary>
    /// 병렬 이동 시 Between 컴포넌트를 Downstream 쪽에 추가
    /// </summary>
    private static void TransferComponentsToDownstream(List<ConnectorComponentEntityBase> betweenComponents, List<ConnectorComponentEntityBase> downstreamComponents)
    {
        while (betweenComponents.Count > 0)
        {
            var lastIndex = betweenComponents.Count - 1;
            var component = betweenComponents[lastIndex];
            var hasPJ = component.Shape is ComponentShape.PJ or ComponentShape.JOINT;

            // Each taken component goes to the front of downstream, so taking them from the back
            // keeps their original order.
            downstreamComponents.Insert(0, component);
            betweenComponents.RemoveAt(lastIndex);

            if (!hasPJ)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Upstream 빌드: Components 순서 = [상류(시작점), 근접, ..., 원점]
    /// 처리: 빌드 → Stretch 라인 위 PJ 점 제거 → 첫 점 +Dir 이동 → 마지막 유닛 점 제거
    /// </summary>
    private List<StretchConnectionPointValueObject> BuildUpstreamPoints(
        IReadOnlyList<ConnectorComponentEntityBase> components,
        DirectionValueObject direction,
        bool isParallelMovement)
    {
        var result = new List<StretchConnectionPointValueObject>();

        foreach (var component in components)
        {
            IStretchConnectionPointStrategy strategy = _strategyFactory.GetUpstreamStrategy(component.Shape);
            strategy.BuildRawPoints(result, component, isParallelMovement);
        }

        if (result.Count == 0)
        {
            return result;
        }

        // The stretch line runs from the first raw point to that point moved by direction. PJ
        // points lying strictly inside it are removed before the first point itself is moved.
        var startPoint = result[0].Position;
        var movedPoint = result[0].Position.Translate(direction);
        RemovePJPointsOnStretchLine(result, startPoint, movedPoint);

        // 첫 번째 점(가장 상류의 원점)에 direction 이동 적용
        if (result.Count > 0)
        {
            var p = result[0];
            result[0] = p.Translate(direction);
        }

        // Runs after the move, so if only one point is left and it has a unit shape, the list ends
        // up empty.
        RemoveLastUnitPoint(result);

        return result;
    }

    /// <summary>
    /// Downstream 빌드: Components 순서 = [원점, 근접, ..., 하류(끝점)]
    /// 처리: 빌드 → Stretch 라인 위 PJ 점 제거 → 첫 점 +Dir 이동 → 마지막 유닛 점 제거
    /// </summary>
    private List<StretchConnectionPointValueObject> BuildDownstreamPoints(
        IReadOnlyList<ConnectorComponentEntityBase> components,
        DirectionValueObject direction,
        bool isParallelMovement)
    {
        var result = new List<StretchConnectionPointValueObject>();

        foreach (var component in components)
        {
            IStretchConnectionPointStrategy strategy = _strategyFactory.GetDownstreamStrategy(component.Shape);
            strategy.BuildRawPoints(result, component, isParallelMovement);
        }

        if (result.Count == 0)
        {
            return result;
        }

        var startPoint = result[0].Position;
        var movedPoint = result[0].Position.Translate(direction);
        RemovePJPointsOnStretchLine(result, startPoint, movedPoint);

        if (result.Count > 0)
        {
            var p = result[0];
            result[0] = p.Translate(direction);
        }

        RemoveLastUnitPoint(result);

        return result;
    }

    /// <summary>
    /// Between 빌드: Components 순서 = [PJ_upstream(index 0), ..., Joiner(마지막)]
    /// 각 요소는 해당 shape의 Upstream 전략으로 점을 구한 뒤 +direction 이동하여 Between 구간 점으로 사용.
    /// </summary>
    private List<StretchConnectionPointValueObject> BuildBetweenPoints(
        IReadOnlyList<ConnectorComponentEntityBase> components,
        DirectionValueObject direction)
    {
        var result = new List<StretchConnectionPointValueObject>();
        foreach (var component in components)
        {
            // Between points always use the upstream strategy, even for components that came from
            // the downstream side.
            List<StretchConnectionPointValueObject> betweenPoints = _strategyFactory.GetUpstreamStrategy(component.Shape).BuildBetweenPoints(component, direction);
            result.AddRange(betweenPoints);
        }

        return result;
    }

    /// <summary>
    /// PJ(SHV는 JOINT) 컴포넌트의 유닛라인 점이 Stretch 라인 위에 있으면 제거
    /// </summary>
    private static void RemovePJPointsOnStretchLine(
        List<StretchConnectionPointValueObject> points,
        PositionValueObject startPoint,
        PositionValueObject endPoint)
    {
        points.RemoveAll(p =>
        p.Shape is ComponentShape.PJ or ComponentShape.JOINT &&
        IsPointOnSegment(startPoint, endPoint, p.Position));
    }

    /// <summary>
    /// 근접 스타일(LG/HG/VD) 마지막 원소가 유닛라인 점이면 제거
    /// (다음 레벨의 첫 점을 추가할 때 중복되는 점 방지)
    /// </summary>
    private static void RemoveLastUnitPoint(List<StretchConnectionPointValueObject> points)
    {
        // Removes at most one trailing point, and only when it has the shape VD, LG or HG.
        if (points.Count > 0 && IsUnitShape(points[^1].Shape))
        {
            points.RemoveAt(points.Count - 1);
        }
    }

    private static bool IsUnitShape(ComponentShape shape) =>
        shape == ComponentShape.VD || shape is ComponentShape.LG or ComponentShape.HG;

    /// <summary>
    /// 점이 선분 AB 위에 있는지 확인 (양 끝점 위치는 제외)
    /// </summary>
    private static bool IsPointOnSegment(PositionValueObject startPoint, PositionValueObject endPoint, PositionValueObject point)
    {
        double ax = endPoint.X - startPoint.X, ay = endPoint.Y - startPoint.Y, az = endPoint.Z - startPoint.Z;
        double lenSq = ax * ax + ay * ay + az * az;
        // A zero-length stretch, when direction is about zero, matches no point, so nothing is
        // removed.
        if (lenSq < 1e-12) return false;

        double dx = point.X - startPoint.X, dy = point.Y - startPoint.Y, dz = point.Z - startPoint.Z;
        double t = (ax * dx + ay * dy + az * dz) / lenSq;

        // t is the point's position along AB, from 0 at A to 1 at B. Points at either end are
        // excluded. For example, with A=(0,0,0), B=(10,0,0) and point (5,0,0), t=0.5 and the
        // distance is 0, so it is on the segment.
        if (t <= PointOnSegmentTolerance || t >= 1.0 - PointOnSegmentTolerance)
            return false;

        double px = startPoint.X + ax * t, py = startPoint.Y + ay * t, pz = startPoint.Z + az * t;
        double distX = px - point.X, distY = py - point.Y, distZ = pz - point.Z;
        return Math.Sqrt(distX * distX + distY * distY + distZ * distZ) <= PointOnSegmentTolerance;
    }
}
