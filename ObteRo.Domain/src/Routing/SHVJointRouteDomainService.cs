/*
 * Validates joins for SHV and classifies the shapes at each end of a joint. Merge patterns come
 * from the HD test and two static shape sets: HD–HD, HD with an elbow or Z shape, or an HL/VL
 * elbow pair. Any other pairing is Incompatible. ValidateSHVJointRouteConditions applies this only
 * to Joint joiners. Separate helpers decide whether an elbow-pair orientation check is needed and
 * run it, and pick a drawing point by unit type.
 */
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Unit;

namespace ObteRo.Domain.Routing;

/// <summary>
/// SHV用のルート結合（ダクト/エルボ）に関するドメインサービス
/// </summary>
public static class SHVJointRouteDomainService
{
    /// <summary>
    /// This is the message returned when DetermineJointMergePattern yields Incompatible.
    /// </summary>
    public static readonly string IncompatibleComponentsErrorMessage = "選択したJOINTの両端の構成部材の組み合わせでは結合できません。";

    /// <summary>
    /// HL and VL count as elbows; these pair with HD or with each other.
    /// </summary>
    private static readonly HashSet<ComponentShape> ElbowShapes =
        [ComponentShape.HL, ComponentShape.VL];

    /// <summary>
    /// Z shapes are accepted only when the other end is HD.
    /// </summary>
    private static readonly HashSet<ComponentShape> ZShapes =
        [ComponentShape.HZ, ComponentShape.VZ, ComponentShape.HLVLL, ComponentShape.HLVLR];

    /// <summary>
    /// ジョイナで実施するルート結合時の条件確認（SHV）
    /// </summary>
    public static (bool isValid, string? errorMessage) ValidateSHVJointRouteConditions(
        RoutingJoinerEntity joiner,
        IRoutingComponent primaryComponent,
        IRoutingComponent secondaryComponent)
    {
        ArgumentNullException.ThrowIfNull(joiner);
        ArgumentNullException.ThrowIfNull(primaryComponent);
        ArgumentNullException.ThrowIfNull(secondaryComponent);

        // PJ側では行わないチェック
        if (joiner.JoinerType == JoinerTypeEnum.PJ)
        {
            // PJ joiners pass without any shape check.
            return (true, null);
        }

        // Joiner types other than PJ and Joint also fall through to success here; type support is
        // checked in JointRouteDomainService.ValidateJointRouteConditions.
        if (joiner.JoinerType == JoinerTypeEnum.Joint)
        {
            // 両端の構成部材の組み合わせが結合可能か確認
            var mergePattern = DetermineJointMergePattern(primaryComponent.Shape, secondaryComponent.Shape);
            if (mergePattern == JointMergePatternEnum.Incompatible)
            {
                return (false, IncompatibleComponentsErrorMessage);
            }
        }

        return (true, null);
    }

    /// <summary>
    /// SHV用のジョイントルート結合パターンを決定する
    /// </summary>
    public static JointMergePatternEnum DetermineJointMergePattern(ComponentShape primaryShape, ComponentShape secondaryShape)
    {
        var isPrimaryDuct = primaryShape == ComponentShape.HD;
        var isSecondaryDuct = secondaryShape == ComponentShape.HD;
        var isPrimaryElbow = ElbowShapes.Contains(primaryShape);
        var isSecondaryElbow = ElbowShapes.Contains(secondaryShape);
        var isPrimaryZ = ZShapes.Contains(primaryShape);
        var isSecondaryZ = ZShapes.Contains(secondaryShape);

        if (isPrimaryDuct && isSecondaryDuct)
        {
            return JointMergePatternEnum.HdHd;
        }

        // The test is symmetric, so (HD, HZ) and (HZ, HD) both give ElbowHd, and Z shapes share
        // that pattern with elbows.
        if ((isPrimaryDuct && (isSecondaryElbow || isSecondaryZ))
            || (isSecondaryDuct && (isPrimaryElbow || isPrimaryZ)))
        {
            return JointMergePatternEnum.ElbowHd;
        }

        // HL/VL同士の組み合わせは相互変換可能な場合のみ結合を許可する
        if (IsConvertibleElbowPair(primaryShape, secondaryShape))
        {
            // Pairs such as (HZ, HL) or (HZ, VZ) match none of the branches and end as
            // Incompatible.
            return JointMergePatternEnum.ElbowElbow;
        }

        return JointMergePatternEnum.Incompatible;
    }

    /// <summary>
    /// HL/VL同士のペア（変換可能な組み合わせ）かどうか
    /// </summary>
    public static bool IsConvertibleElbowPair(ComponentShape primaryShape, ComponentShape secondaryShape)
    {
        // All four HL/VL combinations are accepted, which is the same as both shapes being in
        // ElbowShapes.
        return (primaryShape, secondaryShape) switch
        {
            (ComponentShape.HL, ComponentShape.HL) => true,
            (ComponentShape.VL, ComponentShape.VL) => true,
            (ComponentShape.HL, ComponentShape.VL) => true,
            (ComponentShape.VL, ComponentShape.HL) => true,
            _ => false
        };
    }

    /// <summary>
    /// 両端がエルボの場合に向き確認が必要か
    /// </summary>
    public static bool IsElbowOrientationCheckRequired(
        JoinerTypeEnum joinerType,
        IRoutingComponent primaryComponent,
        IRoutingComponent secondaryComponent)
    {
        // This tests the runtime types of the components, not their shapes, and requires a Joint
        // joiner.
        return joinerType == JoinerTypeEnum.Joint
            && primaryComponent is ShvRoutingJoinerEntity
            && secondaryComponent is ShvRoutingJoinerEntity;
    }

    /// <summary>
    /// 両エルボの結合側と反対のコネクタ方向が一致する場合は変換不可
    /// </summary>
    public static bool IsNonConvertibleElbowOrientation(
        ShvRoutingJoinerEntity primaryElbow,
        int primaryJointSideConnectorIndex,
        ShvRoutingJoinerEntity secondaryElbow,
        int secondaryJointSideConnectorIndex)
    {
        ArgumentNullException.ThrowIfNull(primaryElbow);
        ArgumentNullException.ThrowIfNull(secondaryElbow);

        // Each elbow's connector opposite its joint-side index is taken, and only the directions
        // are compared.
        var primaryOppositeDirection = primaryElbow.GetOppositeConnector(primaryJointSideConnectorIndex).Direction;
        var secondaryOppositeDirection = secondaryElbow.GetOppositeConnector(secondaryJointSideConnectorIndex).Direction;

        // A true result means the pair cannot be converted; directions within 1e-6 count as equal.
        return primaryOppositeDirection.IsAlmostEqualTo(secondaryOppositeDirection, 1e-6);
    }

    /// <summary>
    /// UnitTypeに応じて採用する作図対象ポイントを判定する
    /// </summary>
    public static PositionValueObject DetermineSelectedPoint(
        UnitTypeEnum unitType,
        PositionValueObject terminalFallbackOrigin,
        PositionValueObject joinerPosition)
    {
        ArgumentNullException.ThrowIfNull(terminalFallbackOrigin);
        ArgumentNullException.ThrowIfNull(joinerPosition);

        // The four terminal and transformer unit types use the fallback origin; every other unit
        // type uses the joiner position.
        return unitType switch
        {
            UnitTypeEnum.TerminalFrontSide or UnitTypeEnum.TerminalBackSide or UnitTypeEnum.TransformerFrontSide or UnitTypeEnum.TransformerBackSide
                => terminalFallbackOrigin,
            _ => joinerPosition
        };
    }
}
