/*
 * Computes the rotations that turn a joiner to meet a source connector: a primary rotation makes
 * the joiner face the source, a secondary rotation rolls it about that incoming axis, and a half
 * turn can flip a TF starting joiner. The methods return null when no turn is needed or no axis
 * exists, and callers must read null as no adjustment. A separate helper derives a starting
 * joiner's secondary direction from a path secondary projected perpendicular to the primary.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Joiner;

public static class JoinerRotationCalculationService
{
    /// <summary>
    /// An absolute dot product above 0.99 marks a world axis as too close to parallel for its cross
    /// product to serve as a rotation axis.
    /// </summary>
    private const double ParallelThreshold = 0.99;

    public static RotationValueObject? CalculatePrimaryRotation(
        DirectionValueObject sourceConnectorDirection,
        DirectionValueObject joinerPrimaryDirection)
    {
        ArgumentNullException.ThrowIfNull(sourceConnectorDirection);
        ArgumentNullException.ThrowIfNull(joinerPrimaryDirection);

        var targetDirection = sourceConnectorDirection.Negate();
        var angle = joinerPrimaryDirection.AngleTo(targetDirection);
        // Angles below 1e-9 radians mean the directions already match, so null signals that no
        // rotation is needed.
        if (angle < 1e-9) return null;

        var axis = GetPrimaryRotationAxis(joinerPrimaryDirection, targetDirection, angle);
        return axis == null ? null : new RotationValueObject(axis, angle);
    }

    public static RotationValueObject? CalculateSecondaryRotation(
        DirectionValueObject sourceConnectorDirection,
        DirectionValueObject sourceConnectorBasisY,
        DirectionValueObject joinerSecondaryDirection,
        DirectionValueObject joinerSecondaryBasisY,
        DirectionValueObject targetDirection,
        JoinerTypeEnum joinerType,
        bool preserveRoll = false)
    {
        ArgumentNullException.ThrowIfNull(sourceConnectorDirection);
        ArgumentNullException.ThrowIfNull(sourceConnectorBasisY);
        ArgumentNullException.ThrowIfNull(joinerSecondaryDirection);
        ArgumentNullException.ThrowIfNull(joinerSecondaryBasisY);
        ArgumentNullException.ThrowIfNull(targetDirection);

        var incomingDirection = sourceConnectorDirection.Negate();
        // For PJ, TF and roll-preserving cases, the joiner's basis Y is matched to the source's
        // basis Y; other types instead steer the secondary direction towards targetDirection.
        var referenceDirection = joinerType == JoinerTypeEnum.PJ || joinerType == JoinerTypeEnum.TF || preserveRoll 
            ? joinerSecondaryBasisY 
            : joinerSecondaryDirection;
        var desiredReferenceDirection = joinerType == JoinerTypeEnum.PJ || joinerType == JoinerTypeEnum.TF || preserveRoll 
            ? sourceConnectorBasisY 
            : targetDirection;
        var incomingNormal = incomingDirection.Normalize();
        // Both references are projected into the plane perpendicular to the incoming axis, so only
        // the roll about that axis is measured.
        var projectedReference = referenceDirection.ProjectOntoPlane(incomingNormal);
        var projectedDesired = desiredReferenceDirection.ProjectOntoPlane(incomingNormal);
        // A reference parallel to the incoming axis projects to zero and gives no defined roll, so
        // null is returned.
        if (projectedReference.IsZero() || projectedDesired.IsZero()) return null;

        var angle = projectedReference.AngleTo(projectedDesired);
        if (angle < 1e-9) return null;

        var cross = projectedReference.CrossProduct(projectedDesired);
        // The sign comes from the cross product checked against the axis. With reference (1,0,0),
        // desired (0,1,0) and normal (0,0,1), the cross is (0,0,1) and the angle stays +π/2; with
        // desired (0,-1,0) it becomes -π/2.
        if (incomingNormal.DotProduct(cross) < 0) angle = -angle;

        return new RotationValueObject(incomingNormal, angle);
    }

    public static RotationValueObject? ResolveHalfTurnAdjustment(
        DirectionValueObject connectorDirection,
        DirectionValueObject connectorPlaneNormal,
        DirectionValueObject desiredOutgoingDirection)
    {
        ArgumentNullException.ThrowIfNull(connectorDirection);
        ArgumentNullException.ThrowIfNull(connectorPlaneNormal);
        ArgumentNullException.ThrowIfNull(desiredOutgoingDirection);

        if (desiredOutgoingDirection.IsZero() || connectorDirection.IsAlignedWith(desiredOutgoingDirection)) return null;

        // Two axes are tried in order: first the one perpendicular to direction and plane normal,
        // then the plane normal itself. For direction (1,0,0), normal (0,0,1) and desired
        // (-1,0,0), the first axis is (0,-1,0) and it succeeds.
        var candidateAxis = connectorDirection.CrossProduct(connectorPlaneNormal);
        if (!candidateAxis.IsZero())
        {
            var normalized = candidateAxis.Normalize();
            if (ApplyHalfTurn(connectorDirection, normalized).IsAlignedWith(desiredOutgoingDirection))
                return new RotationValueObject(normalized, Math.PI);
        }

        if (!connectorPlaneNormal.IsZero())
        {
            var normalized = connectorPlaneNormal.Normalize();
            if (ApplyHalfTurn(connectorDirection, normalized).IsAlignedWith(desiredOutgoingDirection))
                return new RotationValueObject(normalized, Math.PI);
        }

        return null;
    }

    public static RotationValueObject? ResolveStartingJoinerDirectionAdjustment(
        JoinerTypeEnum joinerType,
        DirectionValueObject connectorDirection,
        DirectionValueObject connectorPlaneNormal,
        DirectionValueObject desiredOutgoingDirection)
    {
        // Only TF starting joiners get a half-turn adjustment; every other type returns null.
        return joinerType == JoinerTypeEnum.TF
            ? ResolveHalfTurnAdjustment(connectorDirection, connectorPlaneNormal, desiredOutgoingDirection)
            : null;
    }

    /// <summary>
    /// Rotates v by 180 degrees about a unit axis as 2(a·v)a - v; for v (1,0,0) about (0,0,1) this
    /// gives (-1,0,0).
    /// </summary>
    private static DirectionValueObject ApplyHalfTurn(DirectionValueObject v, DirectionValueObject axis)
    {
        var t = 2.0 * axis.DotProduct(v);
        return new DirectionValueObject(
            t * axis.X - v.X,
            t * axis.Y - v.Y,
            t * axis.Z - v.Z);
    }

    private static DirectionValueObject? GetPrimaryRotationAxis(
        DirectionValueObject currentDirection,
        DirectionValueObject targetDirection,
        double angle)
    {
        // Opposite directions give a zero cross product, so the axis comes from the first world
        // axis that is not nearly parallel. For current (1,0,0), X is skipped and X×Y gives
        // (0,0,1).
        if (Math.Abs(angle - Math.PI) < 1e-9)
        {
            foreach (var candidate in new[]
            {
                new DirectionValueObject(1.0, 0.0, 0.0),
                new DirectionValueObject(0.0, 1.0, 0.0),
                new DirectionValueObject(0.0, 0.0, 1.0)
            })
            {
                if (Math.Abs(currentDirection.DotProduct(candidate)) <= ParallelThreshold)
                    return currentDirection.CrossProduct(candidate).Normalize();
            }
            return null;
        }

        return currentDirection.GetRotationAxisTo(targetDirection);
    }

    /// <summary>
    /// 接続起点でジョイナを生成する際のセカンダリ方向を解決する。
    ///   angleFlag == true  → 経路セカンダリを主方向の逆方向に垂直な平面へ投影した方向
    ///   angleFlag == false → 主方向の逆方向 × 投影したセカンダリ（外積）
    /// </summary>
    public static DirectionValueObject ResolveStartingJoinerSecondaryDirection(
        DirectionValueObject primaryDirection,
        DirectionValueObject pathSecondaryDirection,
        bool angleFlag)
    {
        ArgumentNullException.ThrowIfNull(primaryDirection);
        ArgumentNullException.ThrowIfNull(pathSecondaryDirection);
        if (primaryDirection.IsZero()) throw new ArgumentException("起点主方向がゼロベクトルです。", nameof(primaryDirection));

        var primaryOpp = primaryDirection.Negate().Normalize();
        var projectedSec = pathSecondaryDirection.ProjectOntoPlane(primaryOpp);
        // When the path secondary is parallel to the primary its projection is zero, so
        // FindOrthogonalFallback supplies a perpendicular substitute.
        var secondaryFallback = projectedSec.IsZero() ? primaryOpp.FindOrthogonalFallback() : projectedSec;

        if (angleFlag) 
        {
            // angle == true: セカンダリ = 投影した経路セカンダリ（プライマリと垂直に射影済み）
            return secondaryFallback;
        }

        // angle == false: セカンダリ = プライマリ × セカンダリ（法線外積）
        var crossed = primaryOpp.CrossProduct(secondaryFallback);
        // A zero cross product falls back to the projected secondary instead of returning a zero
        // direction.
        return crossed.IsZero() ? secondaryFallback : crossed.Normalize();
    }
}
