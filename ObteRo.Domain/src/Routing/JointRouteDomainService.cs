/*
 * Checks whether a joiner may join two routing components, and gives simple shape tests for join
 * targets. ValidateJointRouteConditions requires the joiner type to be PJ or Joint and the joiner
 * model to match the primary component's model. It then hands off to
 * ValidateConnectorSpecifications, which compares the two components field by field. Every check
 * returns (false, message) at the first failure and (true, null) when all pass.
 */
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Joiner;

namespace ObteRo.Domain.Routing;

/// <summary>
/// ジョイナ/ルート結合に関するドメインサービス
/// </summary>
public static class JointRouteDomainService
{
    /// <summary>
    /// ジョイナで実施するルート結合時の条件確認
    /// </summary>
    public static (bool isValid, string? errorMessage) ValidateJointRouteConditions(
        RoutingJoinerEntity joiner,
        IRoutingComponent primaryComponent,
        IRoutingComponent secondaryComponent)
    {
        ArgumentNullException.ThrowIfNull(joiner);
        ArgumentNullException.ThrowIfNull(primaryComponent);
        ArgumentNullException.ThrowIfNull(secondaryComponent);

        // ジョイナ形状確認
        if (!IsSupportedJoinerForRouteJoin(joiner.JoinerType))
        {
            // Joiner types other than PJ and Joint are rejected here, before any model comparison
            // is made.
            return (false, "ルート結合で使用できるジョイナはPJまたはJOINTのみです。");
        }

        // ジョイナの型式と部材の型式の確認
        if (joiner.Model != primaryComponent.Model)
        {
            // Only the primary component is compared with the joiner here; the secondary is
            // covered because the next step requires its model to equal the primary's.
            return (false, "ジョイナの型式と結合対象のルートの型式が異なります。\n同じ型式のジョイナを選択してください。");
        }

        // The result is that of the first failing specification check, or success if none fails.
        return ValidateConnectorSpecifications(primaryComponent, secondaryComponent);
    }

    /// <summary>
    /// コネクタ仕様情報の比較確認。
    /// ジョイナへの適用（ジョイナのコネクタ→結合部材）は行わず、型式/配電方式/材質/定格電流/定格電圧の一致判定のみ行います。
    /// </summary>
    public static (bool isValid, string? errorMessage) ValidateConnectorSpecifications(
        IRoutingComponent component1,
        IRoutingComponent component2)
    {
        ArgumentNullException.ThrowIfNull(component1);
        ArgumentNullException.ThrowIfNull(component2);

        // 型式が異なる場合
        if (component1.Model != component2.Model)
        {
            // The checks run in a fixed order, so only the first mismatch is reported; if both
            // model and material differ, only the model message is returned.
            return (false, "結合対象の型式が異なります。\n同じ型式のルートを選択してください。");
        }

        // 配電方式が異なる場合
        if (component1.WiringSystem != component2.WiringSystem)
        {
            return (false, "結合対象の配電方式が異なります。\n同じ配電方式のルートを選択してください。");
        }

        // 材質が異なる場合
        if (component1.Material != component2.Material)
        {
            return (false, "結合対象の材質が異なります。\n同じ材質のルートを選択してください。");
        }

        // 定格電流が異なる場合
        if (component1.RatedCurrent != component2.RatedCurrent)
        {
            return (false, "結合対象の定格電流が異なります。\n同じ定格電流のルートを選択してください。");
        }

        // 定格電圧が異なる場合
        if (component1.RatedVoltage != component2.RatedVoltage)
        {
            return (false, "結合対象の定格電圧が異なります。\n同じ定格電圧のルートを選択してください。");
        }

        // Success is reported only when model, wiring system, material, rated current and rated
        // voltage are all equal.
        return (true, null);
    }

    /// <summary>
    /// ルート結合に使用可能なジョイナ種別か
    /// </summary>
    private static bool IsSupportedJoinerForRouteJoin(JoinerTypeEnum joinerType)
    {
        return joinerType switch
        {
            JoinerTypeEnum.PJ or JoinerTypeEnum.Joint => true,
            _ => false
        };
    }

    /// <summary>
    /// ルート結合に渡せる対象か（PJまたはJOINTのコンポーネント）
    /// </summary>
    public static bool IsRoutingJoinTarget(ComponentShape shape)
    {
        // This test uses ComponentShape, not JoinerTypeEnum, so it classifies component shapes
        // rather than joiner kinds.
        return shape == ComponentShape.PJ || shape == ComponentShape.JOINT;
    }

    /// <summary>
    /// ジョイントルートとの結合対象のダクト型式か
    /// </summary>
    public static bool IsJointRouteTargetDuct(ComponentShape shape)
    {
        // Only the HD shape qualifies.
        return shape == ComponentShape.HD;
    }
}
