/*
 * Picks a joiner type by comparing a desired direction with three axes of an upstream connector:
 * its direction, its plane normal and their cross product. It then supplies the matching axis,
 * turned to face the target. The connection must be nearly parallel, with an absolute dot product
 * of at least 0.99, to one axis, or no type can be chosen. Starting joiners and roll preservation
 * are decided from the model alone.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Connector;

namespace ObteRo.Domain.Joiner;

/// <summary>
/// 接続のジョイナタイプを決定するドメインサービス
/// </summary>
public static class JoinerTypeDeterminationService
{
    /// <summary>
    /// ローカル母線ダクト座標系による判定用の内積閾値
    /// </summary>
    private const double AxisAlignmentThreshold = 0.99;

    /// <summary>
    /// 同率判定時の数値誤差吸収用トレランス
    /// </summary>
    private const double AxisComparisonTolerance = 1e-9; 

    /// <summary>
    /// 上流母線ダクトのセカンダリ2コネクタ（終端側）と目的地点から、ジョイナタイプを算出する
    /// </summary>
    public static JoinerTypeEnum DetermineJoinerType(
        ConnectorEntity upstreamBusductSecondaryConnector,
        PositionValueObject targetPoint,
        ComponentModel model,
        DirectionValueObject? knownDirection = null)
    {
        ArgumentNullException.ThrowIfNull(upstreamBusductSecondaryConnector);
        ArgumentNullException.ThrowIfNull(targetPoint);

        // A given knownDirection overrides the geometric direction from the connector origin to
        // the target.
        var direction = knownDirection?.Normalize() ?? upstreamBusductSecondaryConnector.Origin.DirectionTo(targetPoint);

        var primaryDir = upstreamBusductSecondaryConnector.Direction;
        var secondaryDir = upstreamBusductSecondaryConnector.PlaneNormal;
        var cDir = primaryDir.CrossProduct(secondaryDir);

        var verticalDot = Math.Abs(direction.DotProduct(secondaryDir.Normalize()));
        var channelDot = Math.Abs(direction.DotProduct(cDir.Normalize()));
        var longitudinalDot = Math.Abs(direction.DotProduct(primaryDir.Normalize()));

        // Against axes X, Y and Z, a direction such as (0.6,0.8,0) has its largest dot at 0.8,
        // below 0.99, and is rejected.
        if (Math.Max(verticalDot, Math.Max(channelDot, longitudinalDot)) < AxisAlignmentThreshold)
        {
            throw new InvalidOperationException(
                "未定義の接続方向です。ジョイナタイプを決定できません。");
        }

        // Ties within 1e-9 go to the earlier check, so vertical wins over channel and channel wins
        // over longitudinal.
        if (verticalDot >= channelDot - AxisComparisonTolerance &&
            verticalDot >= longitudinalDot - AxisComparisonTolerance)
        {
            return JoinerTypeEnum.HLJ;
        }

        if (channelDot >= longitudinalDot - AxisComparisonTolerance)
        {
            return JoinerTypeEnum.VLJ;
        }

        // A longitudinal connection is PJ, except for SHV, which gets Joint.
        if (model != ComponentModel.SHV)
        {
            return JoinerTypeEnum.PJ;
        }

        return JoinerTypeEnum.Joint;
    }

    /// <summary>
    /// ジョイナタイプに対応するコネクタ座標軸のうち、目的地点側を向く方向を返す
    /// </summary>
    public static DirectionValueObject ResolveTargetDirectionForJoinerType(
        ConnectorEntity sourceConnector,
        PositionValueObject targetPoint,
        JoinerTypeEnum joinerType,
        DirectionValueObject? knownDirection = null)
    {
        ArgumentNullException.ThrowIfNull(sourceConnector);
        ArgumentNullException.ThrowIfNull(targetPoint);

        // A knownDirection is returned normalised as it is, whatever the joiner type.
        if (knownDirection != null)
        {
            return knownDirection.Normalize();
        }

        var direction = sourceConnector.Origin.DirectionTo(targetPoint);
        var primaryDir = sourceConnector.Direction.Normalize();
        var secondaryDir = sourceConnector.PlaneNormal.Normalize();
        var cDir = primaryDir.CrossProduct(secondaryDir).Normalize();

        var axis = joinerType switch
        {
            JoinerTypeEnum.HLJ => secondaryDir,
            JoinerTypeEnum.VLJ => cDir,
            _ => primaryDir
        };

        // The axis is flipped to face the target. For HLJ with normal (0,0,1) and a target below
        // the origin, (0,0,-1) is returned.
        return direction.DotProduct(axis) >= 0 ? axis : axis.Negate();
    }

    /// <summary>
    /// 接続起点で使用するジョイナタイプを型式から決定する
    /// </summary>
    public static JoinerTypeEnum DetermineStartingJoinerType(ComponentModel model)
    {
        // Every model, including any not listed, yields TF.
        return model switch
        {
            ComponentModel.EBD => JoinerTypeEnum.TF,
            ComponentModel.SST => JoinerTypeEnum.TF,
            ComponentModel.SHV => JoinerTypeEnum.TF,
            _ => JoinerTypeEnum.TF
        };
    }

    /// <summary>
    /// セカンダリ回転でロールを保持する必要があるかを判定する
    /// </summary>
    public static bool RequiresPreserveRoll(JoinerTypeEnum joinerType, ComponentModel model)
    {
        // Only an SHV Joint, the type a longitudinal SHV connection receives, preserves roll.
        return model == ComponentModel.SHV && joinerType == JoinerTypeEnum.Joint;
    }
}
