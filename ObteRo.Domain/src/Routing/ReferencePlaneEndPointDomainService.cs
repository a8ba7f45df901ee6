/*
 * Finds where a route extended from a start point meets a reference plane.
 * CalculateDirectionAndDistance builds six candidate axes from the connector's direction and plane
 * normal. It drops any axis that points back toward the previous connection point, and keeps the
 * best-scoring axis that actually hits the plane, along with the distance along it. The public
 * methods either move the start point by that distance, move it by that distance plus or minus an
 * offset, or return only the direction. Each returns null when no axis reaches the plane, and no
 * state is kept between calls.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Face;
using ObteRo.Domain.Geometry;

namespace ObteRo.Domain.Routing;

/// <summary>
/// 基準面指定での終点位置計算ドメインサービス
/// </summary>
public class ReferencePlaneEndPointDomainService
{
    /// <summary>
    /// 面に沿わせる指定での終点点算出
    /// </summary>
    public PositionValueObject? CalculateByAlignToSurface(
        PositionValueObject startPoint,
        ConnectorEntity connector,
        FaceValueObject plane,
        IReadOnlyList<PositionValueObject> connectionPoints)
    {
        ArgumentNullException.ThrowIfNull(startPoint);
        ArgumentNullException.ThrowIfNull(connector);
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(connectionPoints);

        // 延伸ルートの方向確定
        var (direction, distance) = CalculateDirectionAndDistance(startPoint, connector, plane, connectionPoints);
        // Null arises when every axis was excluded, ran parallel to the plane, or pointed away
        // from it.
        if (direction == null || distance == null)
        {
            return null;
        }

        // 面に沿った終点計算
        return startPoint.MoveInDirection(direction, distance.Value);
    }

    /// <summary>
    /// オフセットを使用しての終点点算出
    /// </summary>
    public PositionValueObject? CalculateByOffset(
        PositionValueObject startPoint,
        ConnectorEntity connector,
        FaceValueObject plane,
        IReadOnlyList<PositionValueObject> connectionPoints,
        double offsetLengthMm)
    {
        // This method does no null checks of its own; CalculateOffsetCandidates performs them.
        var candidates = CalculateOffsetCandidates(startPoint, connector, plane, connectionPoints, offsetLengthMm);
        // ShortCandidate is preferred and LongCandidate is the fallback; the result is null when
        // there are no candidates.
        return candidates?.ShortCandidate ?? candidates?.LongCandidate;
    }

    /// <summary>
    /// オフセットを使用して終点候補座標を最大2つ算出（解が1つの場合は2つ目の候補をnullとする）
    /// </summary>
    public OffsetCandidatesValueObject? CalculateOffsetCandidates(
        PositionValueObject startPoint,
        ConnectorEntity connector,
        FaceValueObject plane,
        IReadOnlyList<PositionValueObject> connectionPoints,
        double offsetLengthMm)
    {
        ArgumentNullException.ThrowIfNull(startPoint);
        ArgumentNullException.ThrowIfNull(connector);
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(connectionPoints);

        // 延伸ルートの方向確定
        var (direction, distance) = CalculateDirectionAndDistance(startPoint, connector, plane, connectionPoints);
        if (direction == null || distance == null)
        {
            return null;
        }

        // オフセット値はmm単位で指定されている前提でフィートに変換する
        var offsetFeet = offsetLengthMm / UnitConstants.MmPerFt;
        // A zero or negative offset yields the exact plane intersection as the only candidate.
        if (offsetFeet <= 0)
        {
            var exact = startPoint.MoveInDirection(direction, distance.Value);
            return new OffsetCandidatesValueObject(exact, null);
        }

        // 基準面までの距離 ± オフセット値で候補距離 (shortTotal, longTotal) を作る
        var shortTotal = distance.Value - offsetFeet;
        var longTotal = distance.Value + offsetFeet;
        var totals = new List<(double Total, PositionValueObject Position)>();

        // 始点から正の距離となる候補のみ採用する
        if (shortTotal > 1e-9)
        {
            var p = startPoint.MoveInDirection(direction, shortTotal);
            totals.Add((shortTotal, p));
        }

        // The same 1e-9 floor keeps points at or behind the start point out of the candidates.
        if (longTotal > 1e-9)
        {
            var p = startPoint.MoveInDirection(direction, longTotal);
            totals.Add((longTotal, p));
        }

        // 始点から算出できる座標の候補が0個の場合
        if (totals.Count == 0)
        {
            return null;
        }

        // 始点からの距離の昇順に整列させ、同一座標の重複を除く
        totals.Sort((a, b) => a.Total.CompareTo(b.Total));
        // The two entries are ordered by distance from the start point, shortest first, before the
        // duplicate check and construction.
        if (totals.Count == 2 && totals[0].Position.DistanceTo(totals[1].Position) < 1e-9)
        {
            totals.RemoveAt(1);
        }

        if (totals.Count == 1)
        {
            // A single candidate goes in the first slot, with the second left null.
            return new OffsetCandidatesValueObject(totals[0].Position, null);
        }

        // The position at the greater distance is passed first and the nearer one second.
        return new OffsetCandidatesValueObject(totals[1].Position, totals[0].Position);
    }

    /// <summary>
    /// 延伸方向解決（座標算出を行わず方向ベクトルのみを返す）
    /// </summary>
    public DirectionValueObject? ResolveDirection(
        PositionValueObject startPoint,
        ConnectorEntity connector,
        FaceValueObject plane,
        IReadOnlyList<PositionValueObject> connectionPoints)
    {
        ArgumentNullException.ThrowIfNull(startPoint);
        ArgumentNullException.ThrowIfNull(connector);
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(connectionPoints);

        // The distance is discarded; the result is null under the same conditions as the other
        // methods.
        return CalculateDirectionAndDistance(startPoint, connector, plane, connectionPoints).direction;
    }

    /// <summary>
    /// 延伸ルートの方向ベクトルと基準面への距離を算出
    /// </summary>
    private (DirectionValueObject? direction, double? distance) CalculateDirectionAndDistance(
        PositionValueObject startPoint,
        ConnectorEntity connector,
        FaceValueObject plane,
        IReadOnlyList<PositionValueObject> connectionPoints)
    {
        // コネクタの方向と面法線から候補軸を列挙
        var candidateAxes = GetConnectorAxes(connector);

        // 接続座標が2点以上ある場合、直前の接続点への戻り方向を取得
        var backDir = TryGetBackDirection(connectionPoints);

        // 候補軸の中から基準面に到達可能で評価値が最大の方向を確定
        var chosenDir = ChooseAxisForPlane(candidateAxes, plane, startPoint, backDir);
        if (chosenDir == null)
        {
            return (null, null);
        }

        // 決定方向から基準面までの距離算出
        var distance = TryDistanceToPlaneAlong(startPoint, chosenDir, plane);
        // The distance is recomputed with a stricter threshold than the chooser uses, so an axis
        // with t between 0 and 1e-9 passes selection but is rejected here.
        if (distance == null)
        {
            return (null, null);
        }

        return (chosenDir, distance.Value);
    }

    /// <summary>
    /// 候補軸を列挙
    /// </summary>
    private static DirectionValueObject[] GetConnectorAxes(ConnectorEntity connector)
    {
        // b = normal × direction is perpendicular to both inputs. The array order matters, because
        // ties in the score keep the earliest axis.
        var a = connector.Direction;
        var normal = connector.PlaneNormal;
        var b = normal.CrossProduct(a);
        return new[] { a, a.Negate(), b, b.Negate(), normal, normal.Negate() };
    }

    /// <summary>
    /// 直前の接続点から見た“戻り方向”を算出
    /// </summary>
    private static DirectionValueObject? TryGetBackDirection(IReadOnlyList<PositionValueObject> connectionPoints)
    {
        // With fewer than two points there is no back direction, so no axis is excluded.
        if (connectionPoints.Count < 2)
        {
            return null;
        }

        var cur = connectionPoints[^1];
        var prev = connectionPoints[^2];
        // The direction runs from the latest point back toward the one before it.
        return cur.DirectionTo(prev);
    }

    /// <summary>
    /// 候補軸から基準面クリア＆最小距離の方向を選択
    /// </summary>
    private static DirectionValueObject? ChooseAxisForPlane(
        DirectionValueObject[] candidateAxes,
        FaceValueObject plane,
        PositionValueObject startPoint,
        DirectionValueObject? excludeBackDir)
    {
        DirectionValueObject? best = null;

        // 最大評価値
        var bestScore = double.MinValue;

        // 延伸ルートの方向確定
        foreach (var axis in candidateAxes)
        {
            // 除外方向(接続されているコネクタの戻り方向)に対してほぼ同方向は不適格
            if (excludeBackDir != null && axis.DotProduct(excludeBackDir) > 0.95)
            {
                // An axis whose dot product with the back direction exceeds 0.95 is skipped, which
                // for unit vectors means within about 18 degrees of it.
                continue;
            }
            // denom is the component of the axis along the plane normal; near zero means the axis
            // runs parallel to the plane and never reaches it.
            var denom = plane.Normal.DotProduct(axis);
            if (Math.Abs(denom) < 1e-9)
            {
                continue;
            }
            var toPlane = startPoint.DirectionTo(plane.Origin);
            var d = startPoint.DistanceTo(plane.Origin);
            // This works out to normal·(origin − start) / (normal·axis), the ray length to the
            // plane. Example: start (0,0,0), plane origin (0,0,5), normal (0,0,1): for +z, denom
            // is 1 and t is 5; for −z, t is −5.
            var t = plane.Normal.DotProduct(toPlane) * d / denom;
            // t ≤ 0 means the plane is behind the start point, or the start point lies on it.
            if (t <= 0)
            {
                continue; // 基準面クリア不可
            }

            // narrow is largest for axes nearly parallel to the plane, and this term dominates the
            // score. The 0.1/(1+t) term only separates close cases, favouring shorter reach.
            // Example: denom 1, t 5 scores about 0.017, while denom 0.5, t 10 scores about 0.509.
            var narrow = 1.0 - Math.Abs(denom);
            var distanceSimilarity = 1.0 / (1.0 + t);
            var score = narrow + distanceSimilarity * 0.1;
            // The strict comparison keeps the first axis in array order when scores tie.
            if (score > bestScore)
            {
                bestScore = score;
                best = axis;
            }
        }

        return best;
    }

    /// <summary>
    /// 選択した方向での基準面との距離算出方法
    /// </summary>
    private static double? TryDistanceToPlaneAlong(PositionValueObject start, DirectionValueObject direction, FaceValueObject plane)
    {
        // This uses the same ray-plane formula as ChooseAxisForPlane, so the two must be changed
        // together.
        var denom = plane.Normal.DotProduct(direction);
        if (Math.Abs(denom) < 1e-9)
        {
            return null;
        }
        var toPlane = start.DirectionTo(plane.Origin);
        var d = start.DistanceTo(plane.Origin);
        var t = plane.Normal.DotProduct(toPlane) * d / denom;
        if (t <= 1e-9)
        {
            return null;
        }
        return t;
    }
}
