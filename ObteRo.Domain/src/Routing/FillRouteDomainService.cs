/*
 * Classifies how a fill route can join a start connector to an end connector and builds the bend
 * points for that route. It also decides whether a joiner goes before the start or end component,
 * and which joiner type goes at the end. DetermineFillType runs the four pattern tests in a fixed
 * order and returns the first match. The caller then picks the path method for that pattern. Each
 * path method returns the ordered points start, then any bend points, then end. Every method is
 * static and keeps no state; all of them share one tolerance for cosine, squared-length and
 * distance comparisons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Routing
{
    /// <summary>
    /// フィル配線に関するドメインサービス。
    /// 
    /// トンネル内電線管などの配線経路を、ジョイナー挿入や接続パターンから生成するための
    /// 判定・生成責務を担う。
    /// 本サービスは Revit UI や Application コマンドに依存せず、
    /// 幾何判定と配線パターン生成のみを行う。
    /// </summary>
    public static class FillRouteDomainService
    {
        /// <summary>
        /// 比較時のトレランス値
        /// </summary>
        private const double Tolerance = 1e-6;

        // ---------------------------------------------------------------------
        // Joiner 挿入判定
        // ---------------------------------------------------------------------

        /// <summary>
        /// 始点接続部材の前段に PJ 相当のジョイナーを挿入する必要があるかを判定します。
        /// </summary>
        /// <param name="startComponent">始点接続部材。</param>
        /// <returns>PJ 挿入が必要な場合は true。</returns>
        public static bool ShouldInsertStartJoiner(IRoutingComponent startComponent)
        {
            ArgumentNullException.ThrowIfNull(startComponent);

            // SHV is handled here rather than by the default RequiresJoinerFirst, which returns
            // false for SHV with shape TF or TL. Here every SHV shape except JOINT gets a start
            // joiner.
            if (startComponent.Model == ComponentModel.SHV)
            {
                return startComponent.Shape != ComponentShape.JOINT;
            }

            // For any other model the component's own rule decides. The default interface body
            // returns true only for type Duct.
            return startComponent.RequiresJoinerFirst();
        }

        /// <summary>
        /// 終点接続部材の前段にジョイナーを挿入する必要があるかを判定します。
        /// </summary>
        /// <param name="targetComponent">終点接続部材。</param>
        /// <returns>ジョイナー挿入が必要な場合は true。</returns>
        public static bool ShouldInsertEndJoiner(IRoutingComponent targetComponent)
        {
            // The true cases pair with GetEndJoinerType: EBD or SST Duct gets a PJ, and SHV with
            // any shape but JOINT gets a Joint.
            ArgumentNullException.ThrowIfNull(targetComponent);

            // For EBD and SST only a component of type Duct requires a joiner; any other model
            // never does.
            return targetComponent.Model switch
            {
                ComponentModel.EBD
                    or ComponentModel.SST => targetComponent.Type == ComponentType.Duct,

                ComponentModel.SHV => targetComponent.Shape != ComponentShape.JOINT,

                _ => false
            };
        }

        /// <summary>
        /// 終点接続部材に挿入するジョイナー種別を取得します。
        /// </summary>
        /// <param name="targetComponent">終点接続部材。</param>
        /// <returns>ジョイナー種別。</returns>
        public static JoinerTypeEnum GetEndJoinerType(IRoutingComponent targetComponent)
        {
            ArgumentNullException.ThrowIfNull(targetComponent);

            // Any model other than EBD, SST or SHV throws. Callers should only ask for the type
            // after ShouldInsertEndJoiner returns true.
            return targetComponent.Model switch
            {
                ComponentModel.EBD
                    or ComponentModel.SST => JoinerTypeEnum.PJ,

                ComponentModel.SHV => JoinerTypeEnum.Joint,

                _ => throw new InvalidOperationException(
                    $"終点接続部材の種別を解決できません。 model={targetComponent.Model}")
            };
        }

        // ---------------------------------------------------------------------
        // フィルタイプ判定
        // ---------------------------------------------------------------------

        /// <summary>
        /// 始点コネクタと終点コネクタの位置・方向関係から、
        /// 使用するフィルパターンを決定します。
        /// </summary>
        /// <param name="startConnector">始点接続部材のコネクタ。</param>
        /// <param name="endConnector">終点接続部材のコネクタ。</param>
        /// <returns>フィルタイプ。</returns>
        public static FillTypeEnum DetermineFillType(
            ConnectorEntity startConnector,
            ConnectorEntity endConnector)
        {
            ArgumentNullException.ThrowIfNull(startConnector);
            ArgumentNullException.ThrowIfNull(endConnector);

            // The order matters because the tests overlap. A straight, facing pair whose basis Y
            // axes are parallel also passes IsTwoBendTwistless, so the no-bend case must be tested
            // first to win.
            if (IsNoBend(startConnector, endConnector))
            {
                return FillTypeEnum.NoBend;
            }

            if (IsOneBend(startConnector, endConnector))
            {
                return FillTypeEnum.OneBend;
            }

            if (IsTwoBendTwistless(startConnector, endConnector))
            {
                return FillTypeEnum.TwoBendTwistless;
            }

            if (IsTwoBendTwisted(startConnector, endConnector))
            {
                return FillTypeEnum.TwoBendTwisted;
            }

            // Reached when no pattern fits, for example when both connectors point the same way
            // along parallel lines.
            return FillTypeEnum.Impossible;
        }

        /// <summary>
        /// 曲げなしパターンに該当するかを判定します。
        /// </summary>
        public static bool IsNoBend(
            ConnectorEntity startConnector,
            ConnectorEntity endConnector)
        {
            ArgumentNullException.ThrowIfNull(startConnector);
            ArgumentNullException.ThrowIfNull(endConnector);

            // The route is straight when the start connector points exactly at the end origin and
            // the end connector faces straight back. Example: start (0,0,0) with direction (1,0,0)
            // and end (5,0,0) with direction (-1,0,0) give alignment 1 and opposition -1, so the
            // result is true.
            PositionValueObject p0 = startConnector.Origin;
            DirectionValueObject d0 = startConnector.Direction.Normalize();

            PositionValueObject p1 = endConnector.Origin;
            DirectionValueObject d1 = endConnector.Direction.Normalize();

            DirectionValueObject toEnd = CalculateDirectionVector(p0, p1);
            // Coincident origins have no direction to normalize, so they are rejected here.
            if (toEnd.IsZero())
            {
                return false;
            }

            DirectionValueObject toEndNormalized = toEnd.Normalize();
            double startAlignment = d0.DotProduct(toEndNormalized);
            double endOpposition = d0.DotProduct(d1);

            // The tolerance applies to 1 − cos θ, so the allowed angle is roughly 1.4e-3 radians
            // (θ²/2 < 1e-6), not 1e-6 radians.
            bool isStartAligned = (1.0 - startAlignment) < Tolerance;
            bool isEndOpposed = (endOpposition + 1.0) < Tolerance;

            return isStartAligned && isEndOpposed;
        }

        /// <summary>
        /// 一曲げパターンに該当するかを判定します。
        /// </summary>
        public static bool IsOneBend(
            ConnectorEntity startConnector,
            ConnectorEntity endConnector)
        {
            ArgumentNullException.ThrowIfNull(startConnector);
            ArgumentNullException.ThrowIfNull(endConnector);

            // One bend needs the two connector lines to meet at a point that lies ahead of both
            // connectors, with the lines at right angles.
            PositionValueObject origin1 = startConnector.Origin;
            DirectionValueObject dir1 = startConnector.Direction.Normalize();

            PositionValueObject origin2 = endConnector.Origin;
            DirectionValueObject dir2 = endConnector.Direction.Normalize();

            DirectionValueObject toEnd = CalculateDirectionVector(origin1, origin2);
            DirectionValueObject centerNormal = dir1.CrossProduct(dir2);

            double nn = centerNormal.DotProduct(centerNormal);
            // nn is the squared sine of the angle between the directions. Near-parallel lines
            // cannot meet at a single corner.
            if (nn <= Tolerance)
            {
                return false;
            }

            DirectionValueObject toEndNormalCross = dir2.CrossProduct(centerNormal);
            DirectionValueObject toStartNormalCross = dir1.CrossProduct(centerNormal);

            // By the scalar triple product, s/nn and t/nn solve origin1 + a·dir1 = origin2 +
            // b·dir2 for a and b. Example: start (0,0,0) with direction (1,0,0) and end (5,5,0)
            // with direction (0,-1,0) give normal (0,0,-1), nn = 1, and scale1 = scale2 = 5. Both
            // points are (5,0,0).
            double s = toEnd.DotProduct(toEndNormalCross);
            double t = toEnd.DotProduct(toStartNormalCross);

            double scale1 = s / nn;
            double scale2 = t / nn;

            // A negative scale puts the meeting point behind that connector, where a conduit
            // leaving it cannot reach.
            if (scale1 < 0.0 || scale2 < 0.0)
            {
                return false;
            }

            PositionValueObject line1Point = origin1.MoveInDirection(dir1, scale1);
            PositionValueObject line2Point = origin2.MoveInDirection(dir2, scale2);
            double deltaDist = line1Point.DistanceTo(line2Point);

            // The two points differ when the lines are skew. Such lines pass each other without
            // meeting, so no single bend fits.
            if (deltaDist >= Tolerance)
            {
                return false;
            }

            // Only a right-angle corner qualifies. The example above gives a dot product of 0 and
            // passes.
            double dp = dir1.DotProduct(dir2);
            return Math.Abs(dp) < Tolerance;
        }

        /// <summary>
        /// 2曲げツイストレスパターンに該当するかを判定します。
        /// </summary>
        public static bool IsTwoBendTwistless(
            ConnectorEntity startConnector,
            ConnectorEntity endConnector)
        {
            ArgumentNullException.ThrowIfNull(startConnector);
            ArgumentNullException.ThrowIfNull(endConnector);

            // Two bends without twist need opposite directions, basis Y axes that are parallel or
            // anti-parallel, and the end lying forward of the start. Unlike the no-bend case, the
            // end may be offset sideways. Example: start (0,0,0) with direction (1,0,0) and end
            // (10,3,0) with direction (-1,0,0).
            DirectionValueObject d0 = startConnector.Direction.Normalize();
            DirectionValueObject y0 = CalculateBasisY(startConnector);

            DirectionValueObject d1 = endConnector.Direction.Normalize();
            DirectionValueObject y1 = CalculateBasisY(endConnector);

            DirectionValueObject v = CalculateDirectionVector(startConnector.Origin, endConnector.Origin);

            bool isDir00Opposite = Math.Abs(d0.DotProduct(d1) + 1.0) < Tolerance;

            double dotProductValue = y0.DotProduct(y1);
            bool areBasisYParallel = (1.0 - Math.Abs(dotProductValue)) < Tolerance;

            // v is not normalized, so this threshold is a distance of 1e-6 model units along d0,
            // not an angle.
            bool isDir01Aligned = v.DotProduct(d0) > Tolerance;

            return isDir00Opposite && areBasisYParallel && isDir01Aligned;
        }

        /// <summary>
        /// 2曲げツイストパターンに該当するかを判定します。
        /// </summary>
        public static bool IsTwoBendTwisted(
            ConnectorEntity startConnector,
            ConnectorEntity endConnector)
        {
            ArgumentNullException.ThrowIfNull(startConnector);
            ArgumentNullException.ThrowIfNull(endConnector);

            // Two bends with twist need the basis Y axes to be perpendicular, and each origin must
            // lie forward of the other connector's direction. Nothing is required of the angle
            // between d0 and d1.
            DirectionValueObject d0 = startConnector.Direction.Normalize();
            DirectionValueObject y0 = CalculateBasisY(startConnector);

            DirectionValueObject d1 = endConnector.Direction.Normalize();
            DirectionValueObject y1 = CalculateBasisY(endConnector);

            DirectionValueObject v = CalculateDirectionVector(startConnector.Origin, endConnector.Origin);
            DirectionValueObject endToStart = CalculateDirectionVector(endConnector.Origin, startConnector.Origin);

            // Because the Y axes must be perpendicular here and parallel in the twistless test, a
            // pair cannot match both patterns.
            bool areBasisYPerpendicular = Math.Abs(y0.DotProduct(y1)) < Tolerance;
            bool isDir01Aligned = v.DotProduct(d0) > Tolerance;
            bool isDir11Aligned = endToStart.DotProduct(d1) > Tolerance;

            return areBasisYPerpendicular && isDir01Aligned && isDir11Aligned;
        }

        // ---------------------------------------------------------------------
        // 経路生成
        // ---------------------------------------------------------------------

        /// <summary>
        /// 曲げなしパターンの経路を生成します。
        /// </summary>
        public static IReadOnlyList<PositionValueObject> CalculateNoBendPath(
            ConnectorEntity startConnector,
            ConnectorEntity endConnector)
        {
            ArgumentNullException.ThrowIfNull(startConnector);
            ArgumentNullException.ThrowIfNull(endConnector);

            // The straight pattern needs no intermediate point: the conduit runs origin to origin.
            return new[]
            {
                startConnector.Origin,
                endConnector.Origin
            };
        }

        /// <summary>
        /// 一曲げパターンの経路を生成します。
        /// 始点・終点の両直線上の最近接点の中点を曲げ点とし、始点・曲げ点・終点を返します。
        /// </summary>
        public static IReadOnlyList<PositionValueObject> CalculateOneBendPath(
            ConnectorEntity startConnector,
            ConnectorEntity endConnector)
        {
            ArgumentNullException.ThrowIfNull(startConnector);
            ArgumentNullException.ThrowIfNull(endConnector);

            // The bend point comes from parameters s0 along the start line and s1 along the end
            // line. IsOneBend admits only pairs where these lines cross at right angles.
            PositionValueObject p0 = startConnector.Origin;
            DirectionValueObject d0 = startConnector.Direction.Normalize();

            PositionValueObject p1 = endConnector.Origin;
            DirectionValueObject d1 = endConnector.Direction.Normalize();

            DirectionValueObject v = CalculateDirectionVector(p0, p1);
            DirectionValueObject vd = CalculateDirectionVector(p1, p0);

            // 正規化済みのため各方向ベクトルの自己内積は 1
            double d0d0 = 1.0;
            double d0d1 = d0.DotProduct(d1);
            double d1d1 = 1.0;
            double d0v = d0.DotProduct(v);
            double d1vd = d1.DotProduct(vd);

            // The denominator is 1 − cos² between the directions, which is near zero only when
            // they are parallel.
            double denominator = (d0d0 * d1d1) - (d0d1 * d0d1);
            if (Math.Abs(denominator) < Tolerance)
            {
                throw new InvalidOperationException(
                    "1曲げの経路を計算できません：直線が平行です。");
            }

            // With perpendicular directions d0d1 is 0 and the denominator is 1, so s0 = d0·(p1−p0)
            // and s1 = d1·(p0−p1). For start (0,0,0) with direction (1,0,0) and end (5,5,0) with
            // direction (0,-1,0), both are 5.
            double s0 = ((d0v * d1d1) - (d0d1 * d1vd)) / denominator;
            double s1 = ((d0d0 * d1vd) - (d0d1 * d0v)) / denominator;

            // A negative parameter would put the bend behind a connector. This throws instead of
            // returning a path.
            if (s0 < 0.0 || s1 < 0.0)
            {
                throw new InvalidOperationException("有効な交点が見つかりませんでした。");
            }

            // 両直線上の最近接点を求め、その中点を曲げ点とする
            PositionValueObject closest1 = p0.MoveInDirection(d0, s0);
            PositionValueObject closest2 = p1.MoveInDirection(d1, s1);

            // Averaging the two points absorbs the small gap allowed by the tolerance in
            // IsOneBend.
            PositionValueObject bendPoint = new PositionValueObject(
                (closest1.X + closest2.X) / 2.0,
                (closest1.Y + closest2.Y) / 2.0,
                (closest1.Z + closest2.Z) / 2.0);

            return new[]
            {
                p0,
                bendPoint,
                p1
            };
        }

        /// <summary>
        /// 2曲げツイストレスパターンの経路を生成します。
        /// </summary>
        public static IReadOnlyList<PositionValueObject> CalculateTwoBendTwistlessPath(
            ConnectorEntity startConnector,
            ConnectorEntity endConnector)
        {
            ArgumentNullException.ThrowIfNull(startConnector);
            ArgumentNullException.ThrowIfNull(endConnector);

            // st0 is the start origin moved along the end direction onto the plane through ed that
            // is perpendicular to that direction. The first bend st1 sits halfway there, and the
            // second bend ed1 is built the same way from the end side.
            PositionValueObject st = startConnector.Origin;
            PositionValueObject ed = endConnector.Origin;

            DirectionValueObject stDirNorm = startConnector.Direction.Normalize();
            DirectionValueObject edDirNorm = endConnector.Direction.Normalize();

            // m = (st−ed)·edDir. Moving by −m along edDir cancels the offset of st along that axis
            // relative to ed.
            double m = CalculateDirectionVector(st, ed).Negate().DotProduct(edDirNorm);

            PositionValueObject st0 = st.MoveInDirection(edDirNorm.Negate(), m);

            PositionValueObject st1 = new PositionValueObject(
                (st.X + st0.X) / 2.0,
                (st.Y + st0.Y) / 2.0,
                (st.Z + st0.Z) / 2.0);

            // n = (ed−st)·stDir. ed0 is ed brought onto the plane through st that is perpendicular
            // to the start direction.
            double n = CalculateDirectionVector(ed, st).Negate().DotProduct(stDirNorm);

            PositionValueObject ed0 = ed.MoveInDirection(stDirNorm.Negate(), n);

            PositionValueObject ed1 = new PositionValueObject(
                (ed.X + ed0.X) / 2.0,
                (ed.Y + ed0.Y) / 2.0,
                (ed.Z + ed0.Z) / 2.0);

            // Example, taking MoveInDirection as adding direction times scale: start (0,0,0) with
            // direction (1,0,0) and end (10,3,0) with direction (-1,0,0) give m = n = 10. That
            // yields st1 (5,0,0) and ed1 (5,3,0), so the route is a jog halfway along.
            return new[]
            {
                st,
                st1,
                ed1,
                ed
            };
        }

        /// <summary>
        /// 2曲げツイストパターンの経路を生成します。
        /// </summary>
        public static IReadOnlyList<PositionValueObject> CalculateTwoBendTwistedPath(
            ConnectorEntity startConnector,
            ConnectorEntity endConnector)
        {
            ArgumentNullException.ThrowIfNull(startConnector);
            ArgumentNullException.ThrowIfNull(endConnector);

            // Each bend is where one connector's line crosses a plane through the other origin.
            // The plane normal is either the other connector's basis Y or its plane normal. Of the
            // crossings that exist, the one nearest the own origin is kept.
            PositionValueObject st = startConnector.Origin;
            PositionValueObject ed = endConnector.Origin;

            DirectionValueObject stDirNorm = startConnector.Direction.Normalize();
            DirectionValueObject stPlnNorm = startConnector.PlaneNormal.Normalize();
            DirectionValueObject stBaseY = CalculateBasisY(startConnector);

            DirectionValueObject edDirNorm = endConnector.Direction.Normalize();
            DirectionValueObject edPlnNorm = endConnector.PlaneNormal.Normalize();
            DirectionValueObject edBaseY = CalculateBasisY(endConnector);

            var stPositions = new List<PositionValueObject>();
            // A candidate is skipped when the start line runs parallel to that plane, so each side
            // has zero to two candidates.
            if (TryCalculateProjectionPoint(st, ed, stDirNorm, edBaseY, out PositionValueObject stPos1))
            {
                stPositions.Add(stPos1);
            }

            if (TryCalculateProjectionPoint(st, ed, stDirNorm, edPlnNorm, out PositionValueObject stPos2))
            {
                stPositions.Add(stPos2);
            }

            // This throws when neither plane gives a crossing.
            PositionValueObject stClosest = SelectClosestPosition(st, stPositions);

            var edPositions = new List<PositionValueObject>();
            if (TryCalculateProjectionPoint(ed, st, edDirNorm, stBaseY, out PositionValueObject edPos1))
            {
                edPositions.Add(edPos1);
            }

            if (TryCalculateProjectionPoint(ed, st, edDirNorm, stPlnNorm, out PositionValueObject edPos2))
            {
                edPositions.Add(edPos2);
            }

            PositionValueObject edClosest = SelectClosestPosition(ed, edPositions);

            return new[]
            {
                st,
                stClosest,
                edClosest,
                ed
            };
        }

        // ---------------------------------------------------------------------
        // 共通ヘルパー
        // ---------------------------------------------------------------------

        /// <summary>
        /// from から to へ向かう方向ベクトルを生成します。
        /// </summary>
        private static DirectionValueObject CalculateDirectionVector(
            PositionValueObject from,
            PositionValueObject to)
        {
            // The vector is not normalized; its length is the distance between the points. Callers
            // that compare raw dot products with Tolerance are therefore comparing distances.
            return new DirectionValueObject(
                to.X - from.X,
                to.Y - from.Y,
                to.Z - from.Z);
        }

        /// <summary>
        /// コネクタの Direction と PlaneNormal から baseY 相当の軸を算出します。
        /// </summary>
        private static DirectionValueObject CalculateBasisY(ConnectorEntity connector)
        {
            DirectionValueObject dir = connector.Direction.Normalize();
            DirectionValueObject normal = connector.PlaneNormal.Normalize();

            // The cross product has unit length only when Direction is perpendicular to
            // PlaneNormal; otherwise its length is the sine of the angle between them.
            return dir.CrossProduct(normal);
        }

        /// <summary>
        /// axis に対する origin から target の投影点を求めます。
        /// </summary>
        private static bool TryCalculateProjectionPoint(
            PositionValueObject origin,
            PositionValueObject target,
            DirectionValueObject direction,
            DirectionValueObject axis,
            out PositionValueObject? projection)
        {
            // A near-zero dot means the line runs parallel to the plane and never crosses it.
            double dot = direction.DotProduct(axis);
            if (Math.Abs(dot) < Tolerance)
            {
                projection = null;
                return false;
            }

            DirectionValueObject targetToOrigin = CalculateDirectionVector(target, origin);
            // The signed distance along direction at which the line meets the plane through target
            // with normal axis. The point is reached by moving along the negated direction, so the
            // sign of scale follows targetToOrigin = origin - target.
            double scale = targetToOrigin.DotProduct(axis) / dot;

            // The result lies on the plane: (origin − scale·direction − target)·axis =
            // targetToOrigin·axis − scale·dot = 0.
            projection = origin.MoveInDirection(direction.Negate(), scale);
            return true;
        }

        /// <summary>
        /// 開始位置から最も近い候補点を選択します。
        /// </summary>
        private static PositionValueObject SelectClosestPosition(
            PositionValueObject origin,
            List<PositionValueObject> candidates)
        {
            // An empty list means no crossing was found for this end. That is reported as a
            // failure, not as a fallback point.
            if (candidates == null || candidates.Count == 0)
            {
                throw new InvalidOperationException("有効な交点が見つかりませんでした。");
            }

            // OrderBy is stable, so on a distance tie the first candidate added wins, which is the
            // basis Y plane crossing.
            return candidates
                .OrderBy(p => origin.DistanceTo(p))
                .First();
        }
    }
}
