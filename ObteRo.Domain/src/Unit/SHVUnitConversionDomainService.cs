/*
 * Holds the SHV-specific rules for turning two joiners and the busduct between them into a routing
 * unit. Arm lengths come from the cross-section width or height plus a fixed offset, and two arm
 * lengths form a threshold. The downstream length plus the busduct length is compared with that
 * threshold. More than 1 mm below it means convertible, within 1 mm means the busduct should be
 * deleted, and above that means neither. Elbow pairs get their unit type from
 * UnitConversionDomainService, mapped to SHV names. Other pairs are classified by whether their
 * outer connector directions are vertical. Helpers also reorient an elbow and overwrite its
 * terminal-side arm length before conversion.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Geometry;

namespace ObteRo.Domain.Unit;

/// <summary>
/// SHV型に対するユニット変換ロジック
/// 閾値計算とべき等条件の判定を行う
/// </summary>
public static class SHVUnitConversionDomainService
{
    /// <summary>閾値計算の許容誤差（mm）</summary>
    private const double ThresholdToleranceMm = 1.0;

    /// <summary>
    /// HL腕長を計算する。
    /// 長さ(mm) = 断面幅 / 2 + 450
    /// </summary>
    public static double ComputeHlLengthMm(
        double widthMm
    )
    {
        // Example: a width of 300 mm gives 150 + 450 = 600 mm.
        return widthMm / 2.0 + 450.0;
    }

    /// <summary>
    /// VL腕長を計算する。
    /// 長さ(mm) = 断面高さ / 2 + 465
    /// </summary>
    public static double ComputeVlLengthMm(
        double heightMm
    )
    {
        // Example: a height of 200 mm gives 100 + 465 = 565 mm.
        return heightMm / 2.0 + 465.0;
    }

    /// <summary>
    /// 継手種別から、エルボ腕長[mm]を計算する。
    /// HLは幅ベース、それ以外は高さベースで計算する。
    /// </summary>
    public static double ComputeElbowLegLengthMm(
        JoinerTypeEnum joinerType,
        ShvRoutingBusductEntity busduct
    )
    {
        ArgumentNullException.ThrowIfNull(busduct);

        // Only HLJ uses the width formula. VLJ and every other joiner type fall through to the
        // height-based formula.
        return joinerType == JoinerTypeEnum.HLJ
            ? ComputeHlLengthMm(busduct.WidthMm)
            : ComputeVlLengthMm(busduct.HeightMm);
    }

    /// <summary>
    /// エルボの下流腕長[mm]を計算する。
    /// 下流腕は下流接続子の方向から判定する。
    /// </summary>
    public static double ComputeDownstreamArmLengthMm(
        ShvRoutingJoinerEntity joiner
    )
    {
        ArgumentNullException.ThrowIfNull(joiner);

        // The downstream arm is taken from the secondary connector. A vertical secondary uses the
        // height formula and anything else uses the width formula. This depends on geometry,
        // whereas GetJoinerLengthMm depends on JoinerType.
        return joiner.SecondaryConnector.Direction.IsVertical()
            ? ComputeVlLengthMm(joiner.HeightMm)
            : ComputeHlLengthMm(joiner.WidthMm);
    }

    /// <summary>
    /// エルボ配線経路を適用できるかを判定する。
    /// SHV型で、判定された継手種別がエルボの場合のみtrueを返す。
    /// </summary>
    public static bool IsElbowRouteApplicable(
        ConnectorEntity sourceConnector,
        PositionValueObject endPoint,
        ComponentModel model
    )
    {
        if (model != ComponentModel.SHV)
        {
            return false;
        }

        // The fourth argument is passed as null, and the determined joiner type is then tested
        // with IsElbow.
        return JoinerTypeDeterminationService.DetermineJoinerType(
            sourceConnector,
            endPoint,
            model,
            null).IsElbow();
    }

    /// <summary>
    /// 配線開始コネクタに対する「銅バス→SHV」ユニット変換の無効判定。
    /// 銅バスからのユニット変換は、開始時点でコネクタ形状のみから無効化する。
    /// </summary>
    public static bool IsUnitConversionDisabledForStart(
        ComponentModel model,
        ComponentShape startShape
    )
    {
        if (model != ComponentModel.SHV)
        {
            return false;
        }

        // For SHV, starting from any of the three bus plate shapes disables conversion. Any other
        // shape, or any other model, leaves it enabled.
        return startShape is ComponentShape.BusPlate or ComponentShape.FlatBusPlate or ComponentShape.AlBusPlate;
    }

    /// <summary>
    /// エルボ始点情報（直前のエルボ継手 + 最新のエルボ継手）が変換条件を満たすかを判定
    /// 銅バス区間長チェックを含む
    /// </summary>
    public static bool IsConvertibleByElbowPair(
        ShvRoutingJoinerEntity previousElbowJoiner,
        ShvRoutingJoinerEntity newestElbowJoiner,
        RoutingBusductEntity targetBusduct
    )
    {
        ArgumentNullException.ThrowIfNull(previousElbowJoiner);
        ArgumentNullException.ThrowIfNull(newestElbowJoiner);
        ArgumentNullException.ThrowIfNull(targetBusduct);

        // The elbow check here lets a non-elbow pair return false before the busduct length is
        // computed.
        if (!previousElbowJoiner.JoinerType.IsElbow() || !newestElbowJoiner.JoinerType.IsElbow()) return false;

        var hdLengthMm = targetBusduct.GetLengthMm();
        // Both overloads share one threshold rule through the overload that takes a precomputed
        // length.
        return IsConvertibleByElbowPair(previousElbowJoiner, newestElbowJoiner, hdLengthMm);
    }

    /// <summary>
    /// エルボ始点情報（直前のエルボ継手 + 最新のエルボ継手）が変換条件を満たすかを判定
    /// HD長は呼び出し元で事前計算された値を受け取る
    /// </summary>
    public static bool IsConvertibleByElbowPair(
        ShvRoutingJoinerEntity previousElbowJoiner,
        ShvRoutingJoinerEntity newestElbowJoiner,
        double hdLengthMm
    )
    {
        ArgumentNullException.ThrowIfNull(previousElbowJoiner);
        ArgumentNullException.ThrowIfNull(newestElbowJoiner);

        if (!previousElbowJoiner.JoinerType.IsElbow() || !newestElbowJoiner.JoinerType.IsElbow()) return false;

        var previousPrimaryDirection = previousElbowJoiner.PrimaryConnector.Direction;
        var newestSecondaryDirection = newestElbowJoiner.SecondaryConnector.Direction;
        // If the previous joiner's primary and the newest joiner's secondary point almost the same
        // way, the pair is rejected before any length is computed.
        if (previousPrimaryDirection.IsAlmostEqualTo(newestSecondaryDirection)) return false;

        // The downstream length is the newest elbow's own arm length, chosen by its joiner type,
        // plus the busduct length.
        var downstreamLengthMm = GetJoinerLengthMm(newestElbowJoiner) + hdLengthMm;
        var threshold = DetermineThresholdByJoinerType(previousElbowJoiner, newestElbowJoiner);

        // Worked example: two HLJ elbows of width 300 mm give a threshold of 600 + 600 = 1200 mm.
        // A newest arm of 600 mm plus a 500 mm busduct gives 1100 mm, which is below 1199, so the
        // pair is convertible.
        return downstreamLengthMm < threshold - ThresholdToleranceMm;
    }

    /// <summary>
    /// エルボ始点情報によりHD削除が必要かを判定
    /// </summary>
    public static bool ShouldDeleteHDByElbowPair(
        ShvRoutingJoinerEntity previousElbowJoiner,
        ShvRoutingJoinerEntity newestElbowJoiner,
        RoutingBusductEntity targetBusduct
    )
    {
        ArgumentNullException.ThrowIfNull(previousElbowJoiner);
        ArgumentNullException.ThrowIfNull(newestElbowJoiner);
        ArgumentNullException.ThrowIfNull(targetBusduct);

        if (!previousElbowJoiner.JoinerType.IsElbow() || !newestElbowJoiner.JoinerType.IsElbow()) return false;

        var hdLengthMm = targetBusduct.GetLengthMm();
        return ShouldDeleteHDByElbowPair(previousElbowJoiner, newestElbowJoiner, hdLengthMm);
    }

    /// <summary>
    /// エルボ始点情報によりHD削除が必要かを判定
    /// HD長は呼び出し元で事前計算された値を受け取る
    /// </summary>
    public static bool ShouldDeleteHDByElbowPair(
        ShvRoutingJoinerEntity previousElbowJoiner,
        ShvRoutingJoinerEntity newestElbowJoiner,
        double hdLengthMm
    )
    {
        ArgumentNullException.ThrowIfNull(previousElbowJoiner);
        ArgumentNullException.ThrowIfNull(newestElbowJoiner);

        if (!previousElbowJoiner.JoinerType.IsElbow() || !newestElbowJoiner.JoinerType.IsElbow()) return false;

        var previousPrimaryDirection = previousElbowJoiner.PrimaryConnector.Direction;
        var newestSecondaryDirection = newestElbowJoiner.SecondaryConnector.Direction;
        if (previousPrimaryDirection.IsAlmostEqualTo(newestSecondaryDirection)) return false;

        var downstreamLengthMm = GetJoinerLengthMm(newestElbowJoiner) + hdLengthMm;
        var threshold = DetermineThresholdByJoinerType(previousElbowJoiner, newestElbowJoiner);

        // Deletion covers the band within 1 mm of the threshold. With a 1200 mm threshold, totals
        // from 1199 to 1201 mm return true. The convertible check needs a total below 1199 mm, so
        // for the same inputs the two results are never both true.
        return Math.Abs(downstreamLengthMm - threshold) <= ThresholdToleranceMm;
    }

    /// <summary>
    /// 変換条件を満たすかを判定
    /// </summary>
    public static bool IsConvertible(
        ShvRoutingJoinerEntity previousJoiner,
        ShvRoutingJoinerEntity newestJoiner,
        RoutingBusductEntity targetBusduct,
        double downstreamLengthMm
    )
    {
        ArgumentNullException.ThrowIfNull(previousJoiner);
        ArgumentNullException.ThrowIfNull(newestJoiner);
        ArgumentNullException.ThrowIfNull(targetBusduct);

        // Here both joiner types must pass IsConvertible rather than IsElbow, and the downstream
        // length comes from the caller instead of the newest joiner's arm.
        if (!previousJoiner.JoinerType.IsConvertible() || !newestJoiner.JoinerType.IsConvertible()) return false;

        // 直前継手の一端側接続子の向きと、最新継手の他端側接続子の向きを比較
        // cos = 1（同方向）のとき、ほぼ同じ方向を向いている
        var previousPrimaryDirection = previousJoiner.PrimaryConnector.Direction;
        var newestSecondaryDirection = newestJoiner.SecondaryConnector.Direction;
        if (previousPrimaryDirection.IsAlmostEqualTo(newestSecondaryDirection)) return false;

        // 下流距離の算出・閾値判定
        var hdLengthMm = targetBusduct.GetLengthMm();
        var totalDistanceMm = downstreamLengthMm + hdLengthMm;
        // DetermineThreshold chooses each arm formula by whether a connector direction is
        // vertical. The elbow-pair overloads choose it by JoinerType.
        var threshold = DetermineThreshold(previousJoiner, newestJoiner);

        // Example: a caller length of 400 mm plus a 600 mm busduct gives 1000 mm. Against a 1165
        // mm threshold it is convertible because 1000 < 1164.
        return totalDistanceMm < threshold - ThresholdToleranceMm;
    }

    /// <summary>
    /// HD削除が必要かを判定
    /// </summary>
    public static bool ShouldDeleteHD(
        ShvRoutingJoinerEntity previousJoiner,
        ShvRoutingJoinerEntity newestJoiner,
        RoutingBusductEntity targetBusduct,
        double downstreamLengthMm
    )
    {
        ArgumentNullException.ThrowIfNull(previousJoiner);
        ArgumentNullException.ThrowIfNull(newestJoiner);
        ArgumentNullException.ThrowIfNull(targetBusduct);


        if (!previousJoiner.JoinerType.IsConvertible() || !newestJoiner.JoinerType.IsConvertible()) return false;

        // 直前継手の一端側接続子の向きと、最新継手の他端側接続子の向きを比較
        // cos = 1（同方向）のとき、ほぼ同じ方向を向いている
        var previousPrimaryDirection = previousJoiner.PrimaryConnector.Direction;
        var newestSecondaryDirection = newestJoiner.SecondaryConnector.Direction;
        if (previousPrimaryDirection.IsAlmostEqualTo(newestSecondaryDirection)) return false;

        // 下流距離の算出・閾値との一致判定
        var hdLengthMm = targetBusduct.GetLengthMm();
        var totalDistanceMm = downstreamLengthMm + hdLengthMm;
        var threshold = DetermineThreshold(previousJoiner, newestJoiner);

        // Returns true only when the total lands within 1 mm of the threshold, the band that
        // IsConvertible excludes.
        return Math.Abs(totalDistanceMm - threshold) <= ThresholdToleranceMm;
    }

    /// <summary>
    /// ユニットタイプを判定する
    /// </summary>
    public static UnitTypeEnum DetermineUnitType(
        ShvRoutingJoinerEntity previousJoiner,
        ShvRoutingJoinerEntity newestJoiner,
        RoutingBusductEntity precedingBusduct = null
    )
    {
        ArgumentNullException.ThrowIfNull(previousJoiner);
        ArgumentNullException.ThrowIfNull(newestJoiner);

        // エルボ同士の場合は UnitConversionDomainService に委譲し、
        // 結果をSHV用のユニット種別に変換する。
        if (previousJoiner.JoinerType.IsElbow() && newestJoiner.JoinerType.IsElbow())
        {
            // Elbow pairs are resolved by the general service, including its preceding-busduct
            // left/right correction. Its HZU, VZU, HLVLUR or HLVLUL result is then mapped to the
            // SHV name.
            var baseUnitType = UnitConversionDomainService.DetermineUnitType(
                previousJoiner, newestJoiner, precedingBusduct);
            return ConvertBaseUnitTypeToShv(baseUnitType);
        }

        var previousPrimaryDirection = previousJoiner.PrimaryConnector.Direction;
        var newestSecondaryDirection = newestJoiner.SecondaryConnector.Direction;

        // For non-elbow pairs, only the previous joiner's primary direction and the newest
        // joiner's secondary direction decide the type.
        var previousIsVertical = previousPrimaryDirection.IsVertical();
        var newestIsVertical = newestSecondaryDirection.IsVertical();

        // 水平同士・垂直同士の組み合わせ
        if (!previousIsVertical && !newestIsVertical)
            return UnitTypeEnum.HZ;
        // Both vertical gives VZ. One vertical and one horizontal falls through to the
        // turn-direction test.
        if (previousIsVertical && newestIsVertical)
            return UnitTypeEnum.VZ;

        // 水平と垂直の組み合わせ
        return DetermineHLVLType(previousJoiner, newestJoiner, previousIsVertical);
    }

    /// <summary>
    /// 継手間の距離からHL/VL中心長[mm]を計算する
    /// </summary>
    public static double ComputeHlvlCenterLengthMm(
        ShvRoutingJoinerEntity previousJoiner,
        ShvRoutingJoinerEntity newestJoiner
    )
    {
        ArgumentNullException.ThrowIfNull(previousJoiner);
        ArgumentNullException.ThrowIfNull(newestJoiner);

        // The distance between the joiner positions is in feet and is converted to millimetres
        // with UnitConstants.MmPerFt.
        var distanceFt = previousJoiner.Position.DistanceTo(newestJoiner.Position);

        return distanceFt * UnitConstants.MmPerFt;
    }

    /// <summary>
    /// ユニット変換用にエルボの接続子の向きを揃え、端末側の腕長を設定する。
    /// </summary>
    public static ShvRoutingJoinerEntity NormalizeForUnitConversion(
        ShvRoutingJoinerEntity elbow,
        int jointSideConnectorIndex,
        bool terminalShouldBePrimary,
        ConnectorEntity? terminalConnector)
    {
        ArgumentNullException.ThrowIfNull(elbow);

        // terminalShouldBePrimary != (elbow.primary.Index == jointSideConnectorIndex)
        var primaryIsJointSide = elbow.PrimaryConnector.Index == jointSideConnectorIndex;
        // The elbow is kept when primaryIsJointSide differs from terminalShouldBePrimary, and
        // swapped otherwise. For example, a joint-side primary with terminalShouldBePrimary true
        // makes both true, so the connectors are swapped to put the terminal first.
        var oriented = primaryIsJointSide != terminalShouldBePrimary
            ? elbow : elbow.WithSwappedConnectors();

        return ApplyTerminalArmLength(oriented, terminalShouldBePrimary, terminalConnector);
    }

    /// <summary>
    /// 端末側の接続子までの距離をエルボ腕長として設定する。
    /// </summary>
    public static ShvRoutingJoinerEntity ApplyTerminalArmLength(
        ShvRoutingJoinerEntity elbow,
        bool terminalIsPrimary,
        ConnectorEntity? terminalConnector)
    {
        ArgumentNullException.ThrowIfNull(elbow);

        // Without a terminal connector, the elbow is returned as is with its existing leg lengths.
        if (terminalConnector == null) return elbow;

        // Example: a terminal origin 2 ft from the elbow position gives 2 * MmPerFt mm. That value
        // replaces Length1Mm when the terminal is primary and Length2Mm otherwise.
        var terminalLegMm = elbow.Position.DistanceTo(terminalConnector.Origin) * UnitConstants.MmPerFt;
        var primaryLeg = terminalIsPrimary ? terminalLegMm : elbow.Length1Mm;
        var secondaryLeg = terminalIsPrimary ? elbow.Length2Mm : terminalLegMm;

        // All other fields, including Length3Mm and both connectors, are copied into a new joiner.
        return new ShvRoutingJoinerEntity(
            elbow.Id, elbow.JoinerType, elbow.Position,
            elbow.PrimaryConnector, elbow.SecondaryConnector,
            elbow.Shape, elbow.TypeName, elbow.WiringSystem,
            elbow.Material, elbow.RatedCurrent,
            elbow.WidthMm, elbow.HeightMm,
            primaryLeg, secondaryLeg, elbow.Length3Mm, elbow.RatedVoltage);
    }

    /// <summary>
    /// Uses the connector directions of the joiner whose tested direction is vertical as a
    /// reference pair, with the primary direction negated. Their cross product is tested against
    /// the other joiner's outer direction. A positive dot product gives a right turn, and zero or
    /// negative gives a left turn.
    /// </summary>
    private static UnitTypeEnum DetermineHLVLType(
        ShvRoutingJoinerEntity previousJoiner,
        ShvRoutingJoinerEntity newestJoiner,
        bool previousIsVertical
    )
    {
        DirectionValueObject anotherForwardDirection, anotherBackwardDirection, pivotForwardDirection;

        if (previousIsVertical)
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

        // Example: forward (1,0,0) and backward (0,1,0) give a cross product of (0,0,1), so a
        // pivot with positive Z yields HLVLR.
        var crossZ = anotherForwardDirection.CrossProduct(anotherBackwardDirection);

        // 内積が正：右曲がり(HLVLR)
        if (pivotForwardDirection.DotProduct(crossZ) > 0)
            return UnitTypeEnum.HLVLR;

        // それ以外：左曲がり(HLVLL)
        return UnitTypeEnum.HLVLL;
    }

    /// <summary>
    /// 下流距離の閾値を判定
    /// </summary>
    private static double DetermineThreshold(
        ShvRoutingJoinerEntity previousJoiner,
        ShvRoutingJoinerEntity newestJoiner
    )
    {
        // Example: a horizontal previous joiner of width 300 mm and a vertical newest joiner of
        // height 200 mm give 600 + 565 = 1165 mm.
        var isPreviousJoinerVertical = previousJoiner.PrimaryConnector.Direction.IsVertical();
        var isNewestJoinerVertical = newestJoiner.SecondaryConnector.Direction.IsVertical();

        // 長さを計算
        var previousLengthMm = isPreviousJoinerVertical
            ? ComputeVlLengthMm(previousJoiner.HeightMm)
            : ComputeHlLengthMm(previousJoiner.WidthMm);
        var newestLengthMm = isNewestJoinerVertical
            ? ComputeVlLengthMm(newestJoiner.HeightMm)
            : ComputeHlLengthMm(newestJoiner.WidthMm);

        // 閾値を返す
        return previousLengthMm + newestLengthMm;
    }

    /// <summary>
    /// エルボ継手の腕長[mm]を返す。
    /// VLJは高さ、それ以外は幅を使う。
    /// </summary>
    private static double GetJoinerLengthMm(ShvRoutingJoinerEntity joiner)
    {
        // Only VLJ uses height here, and every other type uses width. ComputeElbowLegLengthMm does
        // the opposite: only HLJ uses width there.
        return joiner.JoinerType == JoinerTypeEnum.VLJ
            ? ComputeVlLengthMm(joiner.HeightMm)
            : ComputeHlLengthMm(joiner.WidthMm);
    }

    /// <summary>
    /// エルボ2本の変換可否判定で用いる閾値[mm]を返す。
    /// 同種の組み合わせは両継手の腕長を加算し、
    /// HL/VLの組み合わせは最新継手の腕長の2倍を用いる。
    /// </summary>
    private static double DetermineThresholdByJoinerType(
        ShvRoutingJoinerEntity previousElbowJoiner,
        ShvRoutingJoinerEntity newestElbowJoiner
    )
    {
        // Verticality is decided by JoinerType alone, so any type other than VLJ counts as
        // horizontal.
        var isPreviousVertical = previousElbowJoiner.JoinerType == JoinerTypeEnum.VLJ;
        var isNewestVertical = newestElbowJoiner.JoinerType == JoinerTypeEnum.VLJ;

        var previousLengthMm = isPreviousVertical
            ? ComputeVlLengthMm(previousElbowJoiner.HeightMm)
            : ComputeHlLengthMm(previousElbowJoiner.WidthMm);
        var newestLengthMm = isNewestVertical
            ? ComputeVlLengthMm(newestElbowJoiner.HeightMm)
            : ComputeHlLengthMm(newestElbowJoiner.WidthMm);

        if (!isPreviousVertical && !isNewestVertical)
            return previousLengthMm + newestLengthMm;

        if (isPreviousVertical && isNewestVertical)
            return previousLengthMm + newestLengthMm;

        // For a mixed HLJ/VLJ pair, the previous arm is ignored and the newest arm is doubled. For
        // example, a newest VLJ of height 200 mm gives 565 + 565 = 1130 mm.
        return newestLengthMm + newestLengthMm;
    }

    /// <summary>
    /// Only the four base unit types are mapped. Any other value throws InvalidOperationException.
    /// </summary>
    private static UnitTypeEnum ConvertBaseUnitTypeToShv(UnitTypeEnum baseUnitType) =>
        baseUnitType switch
        {
            UnitTypeEnum.HZU => UnitTypeEnum.HZ,
            UnitTypeEnum.VZU => UnitTypeEnum.VZ,
            UnitTypeEnum.HLVLUR => UnitTypeEnum.HLVLR,
            UnitTypeEnum.HLVLUL => UnitTypeEnum.HLVLL,
            _ => throw new InvalidOperationException($"SHVへ写像できないユニット種別です: {baseUnitType}")
        };
}
