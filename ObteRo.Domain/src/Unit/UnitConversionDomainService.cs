/*
 * Holds the general rules for turning two joiners and the busduct between them into a routing
 * unit. IsConvertible accepts only HLJ or VLJ pairs whose busduct rounds to less than 430 mm and
 * whose outer directions differ. DetermineUnitType maps the joiner type pair to a straight or
 * turning unit type. The turning case is decided by a cross and dot product test, which a
 * preceding busduct's direction can flip. SHVUnitConversionDomainService reuses DetermineUnitType
 * for elbow pairs.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;

namespace ObteRo.Domain.Unit;

/// <summary>
/// 配線ユニットへの変換ロジック
/// 閾値計算とべき等条件の判定を行う
/// </summary>
public static class UnitConversionDomainService
{
    /// <summary>銅バスの最小長さ（mm）</summary>
    private const double MinLengthMm = 430.0;

    /// <summary>
    /// ユニット変換の条件を満たすかを判定
    /// 二つのジョイナと銅バスの長さをチェック
    /// </summary>
    public static bool IsConvertible(
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner,
        RoutingBusductEntity targetBusduct
    )
    {
        ArgumentNullException.ThrowIfNull(previousJoiner);
        ArgumentNullException.ThrowIfNull(newestJoiner);
        ArgumentNullException.ThrowIfNull(targetBusduct);

        // 両継手がエルボ（HL/VL）であることを判定
        if (previousJoiner.JoinerType != JoinerTypeEnum.HLJ
            && previousJoiner.JoinerType != JoinerTypeEnum.VLJ) return false;
        // Both joiners must be HLJ or VLJ. The busduct length is then rounded before the
        // comparison, so 429.4 mm rounds to 429 and passes, while 429.6 mm rounds to 430 and
        // fails.
        if (newestJoiner.JoinerType != JoinerTypeEnum.HLJ
            && newestJoiner.JoinerType != JoinerTypeEnum.VLJ) return false;

        // 銅バスの長さが最小長さ未満であることを判定
        if (Math.Round(targetBusduct.GetLengthMm()) >= MinLengthMm) return false;

        // 直前継手の一端側接続子の向きと、最新継手の他端側接続子の向きを比較
        // cos = 1（同方向）のとき、ほぼ同じ方向を向いている
        var previousPrimaryDirection = previousJoiner.PrimaryConnector.Direction;
        var newestSecondaryDirection = newestJoiner.SecondaryConnector.Direction;
        if (previousPrimaryDirection.IsAlmostEqualTo(newestSecondaryDirection)) return false;
        // Reaching this point means every check passed. This general rule uses no threshold
        // derived from the joiner sizes.
        return true;
    }

    /// <summary>
    /// ユニットタイプを判定する
    /// </summary>
    public static UnitTypeEnum DetermineUnitType(
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner,
        RoutingBusductEntity precedingBusduct = null
    )
    {
        ArgumentNullException.ThrowIfNull(previousJoiner);
        ArgumentNullException.ThrowIfNull(newestJoiner);

        var previousJoinerType = previousJoiner.JoinerType;
        var newestJoinerType = newestJoiner.JoinerType;

        // 同種エルボの場合
        if (previousJoinerType == JoinerTypeEnum.VLJ && newestJoinerType == JoinerTypeEnum.VLJ)
            return UnitTypeEnum.VZU;
        if (previousJoinerType == JoinerTypeEnum.HLJ && newestJoinerType == JoinerTypeEnum.HLJ)
            return UnitTypeEnum.HZU;

        // HL-VLエルボの場合
        if (previousJoinerType == JoinerTypeEnum.HLJ && newestJoinerType == JoinerTypeEnum.VLJ
        || previousJoinerType == JoinerTypeEnum.VLJ && newestJoinerType == JoinerTypeEnum.HLJ)
            return DetermineHLVLType(previousJoiner, newestJoiner, precedingBusduct);

        // Any pair that includes a joiner type other than HLJ or VLJ throws, so this method only
        // serves elbow pairs such as those IsConvertible accepts.
        throw new InvalidOperationException(
            $"ユニットタイプを判定できません。previous: {previousJoinerType}, newest: {newestJoinerType}");
    }

    /// <summary>
    /// HL-VLエルボの配線ユニットタイプ（右曲がり HLVLUR / 左曲がり HLVLUL）を判定する
    /// </summary>
    /// <remarks>
    /// 先行区間が指定され、その向きが直前継手の他端側接続子の向きと逆の場合、
    /// 直前継手がHLJであれば左右の判定を反転する。
    /// </remarks>
    private static UnitTypeEnum DetermineHLVLType(
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner,
        RoutingBusductEntity precedingBusduct = null
    )
    {
        DirectionValueObject anotherForwardDirection, anotherBackwardDirection, pivotForwardDirection;

        // The VLJ joiner's connector directions form the reference pair, and the other joiner's
        // outer direction is the pivot.
        if (previousJoiner.JoinerType == JoinerTypeEnum.VLJ)
        {
            anotherForwardDirection = previousJoiner.SecondaryConnector.Direction;
            anotherBackwardDirection = previousJoiner.PrimaryConnector.Direction.Negate();
            pivotForwardDirection = newestJoiner.SecondaryConnector.Direction;
        }
        else
        {
            anotherForwardDirection = newestJoiner.PrimaryConnector.Direction;
            anotherBackwardDirection = newestJoiner.SecondaryConnector.Direction.Negate();
            pivotForwardDirection = previousJoiner.PrimaryConnector.Direction;
        }

        var crossZ = anotherForwardDirection.CrossProduct(anotherBackwardDirection);
        // A positive dot product means right (HLVLUR), and zero or negative means left, before any
        // correction.
        var isHLVLRByGeometry = pivotForwardDirection.DotProduct(crossZ) > 0;

        // 先行区間の方向の計算
        bool? isLeftOppositePrecedingSegment = null;
        if (precedingBusduct != null)
        {
            var previousJoinerForward = previousJoiner.SecondaryConnector.Direction;
            var precedingSequenceForward = precedingBusduct.PrimaryConnector.Origin.DirectionTo(precedingBusduct.SecondaryConnector.Origin);

            // Example: a preceding busduct running (1,0,0) from its primary to its secondary
            // origin, with a previous secondary direction of (-1,0,0), gives a dot product of -1,
            // so the flag is true.
            isLeftOppositePrecedingSegment = precedingSequenceForward.DotProduct(previousJoinerForward) < 0;

            // 先行区間が直前継手の他端側接続子の向きと逆向きで、直前継手がHLJの場合のみ、左右の基準が反転する。
            if (isLeftOppositePrecedingSegment.Value && previousJoiner.JoinerType == JoinerTypeEnum.HLJ)
            isHLVLRByGeometry = !isHLVLRByGeometry;
        }
        // The flip applies only when a preceding busduct was given, it runs against the previous
        // joiner's secondary direction, and the previous joiner is HLJ. Otherwise the geometric
        // result stands.
        if (!isHLVLRByGeometry)
            return UnitTypeEnum.HLVLUL;

        return UnitTypeEnum.HLVLUR;
    }
}
