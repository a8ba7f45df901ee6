/*
 * Replaces the newest pair of builder-created joiners, and the busduct between them, with one unit
 * component when the domain rules allow it. In the SHV model it may instead delete only that
 * busduct. TryConvert works from the tail of CreatedConnectorComponents. TryConvertShvElbowRoute
 * handles an SHV elbow route in which four joiners and a busduct are replaced. Both ask the SHV or
 * general domain service first, then create the unit, check its endpoints against the outer
 * joiners within a 5 mm tolerance, fix the connector order, reconnect, and delete the old
 * components. Outcomes are reported through LastCreatedUnit, LastOperationDeletedHdOnly and
 * LastDeletedElbow. SetModel selects the SHV branch or the general branch.
 */
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Unit;
using System.Diagnostics.CodeAnalysis;
using ObteRo.Domain.Geometry;

namespace ObteRo.Application.Unit;

/// <summary>
/// ユニット変換操作のアプリケーションサービス。
/// 変換条件判定、ユニット生成、再接続、旧コンポーネント削除をオーケストレーションする。
/// </summary>
public class UnitConversionApplicationService
{
    /// <summary>
    /// Endpoint tolerance in millimetres. Positions are compared in feet, so every use divides it
    /// by UnitConstants.MmPerFt first; for example, at 304.8 mm per foot it is about 0.0164 ft.
    /// </summary>
    internal const double UnitEndpointMatchToleranceMm = 5d;

    private readonly ConnectorComponentApplicationService _connectorComponentService;
    private readonly BusductApplicationService _busductService;
    private readonly IConnectorRepository _connectorRepository;

    /// <summary>
    /// Starts as SRS until SetModel is called. Only SHV is tested for, so every other model takes
    /// the general branch.
    /// </summary>
    private ObteRo.Domain.StructuralComponent.ComponentModel _currentModel =
        ObteRo.Domain.StructuralComponent.ComponentModel.SRS;

    public UnitConversionApplicationService(
        ConnectorComponentApplicationService connectorComponentService,
        BusductApplicationService busductService,
        IConnectorRepository connectorRepository)
    {
        ArgumentNullException.ThrowIfNull(connectorComponentService);
        ArgumentNullException.ThrowIfNull(busductService);
        ArgumentNullException.ThrowIfNull(connectorRepository);
        _connectorComponentService = connectorComponentService;
        _busductService = busductService;
        _connectorRepository = connectorRepository;
    }

    /// <summary>
    /// 最後のTryConvert*()で作成されたユニットコンポーネント。
    /// トランザクションのCommit後に呼び出し側がBIMモデルIDをセットするために使用する。
    /// </summary>
    public RoutingUnitEntity? LastCreatedUnit { get; private set; }

    /// <summary>
    /// 直近のTryConvert()がSHV専用のHDのみ削除条件を満たした場合にtrueを返す。
    /// UNIT・継手は作成しない。
    /// </summary>
    public bool LastOperationDeletedHdOnly { get; private set; }

    /// <summary>
    /// 直近のTryConvert*()がSHV専用の変換で削除したエルボ。
    /// </summary>
    public RoutingJoinerEntity? LastDeletedElbow { get; private set; }

    /// <summary>
    /// カレントの構成モデルをセットする。ユニット変換時の処理分岐に使用する。
    /// </summary>
    public void SetModel(ObteRo.Domain.StructuralComponent.ComponentModel model)
    {
        _currentModel = model;
    }

    /// <summary>
    /// ビルダー選択直後のUI操作に対して、変換条件の評価と変換処理の実行を行う。
    /// 変換が実行された場合はtrueを返す。変換条件を満たさない場合はfalseを返す（既存の処理を継続する）。
    /// 呼び出し元はTransaction内でコンポーネント作成前に呼び出すこと。
    /// </summary>
    public bool TryConvert(PositionValueObject selectedPoint)
    {
        ArgumentNullException.ThrowIfNull(selectedPoint);
        // Cleared at entry so that a false return never reports an HD-only deletion left over from
        // an earlier call.
        LastOperationDeletedHdOnly = false;

        var components = _connectorComponentService.CreatedConnectorComponents;
        // 前回要素と直前要素の最低限2要素が必要
        if (components.Count < 2)
            return false;

        // Index-from-end operators take the second-newest and newest components. The count check
        // above guarantees both exist.
        var previousComponent = components[^2];
        var newestComponent = components[^1];

        // 前回要素がJOINER、直前要素がJOINERの場合のみ候補
        if (previousComponent is not RoutingJoinerEntity previousJoiner
            || newestComponent is not RoutingJoinerEntity newestJoiner)
            return false;

        var busducts = _busductService.CreatedBusducts;
        if (busducts.Count == 0)
            return false;

        // The most recently created busduct is taken as the one between the two joiners; it is not
        // checked geometrically here.
        var precedingBusduct = busducts[^1];

        if (_currentModel == ComponentModel.SHV)
        {
            // An SHV conversion only starts when the newest joiner is an Elbow or a Return.
            if (newestJoiner.JoinerType is not (JoinerTypeEnum.Elbow or JoinerTypeEnum.Return))
                return false;

            // When at least four components exist and the third from the end is an Elbow or Return
            // joiner, it is passed on and deleted together with the converted pair.
            RoutingJoinerEntity? previousSideOfPrevious = null;
            if (components.Count >= 4)
            {
                var candidateJoiner = components[^3] as RoutingJoinerEntity;
                if (candidateJoiner is not null
                    && candidateJoiner.JoinerType is (JoinerTypeEnum.Elbow or JoinerTypeEnum.Return))
                {
                    previousSideOfPrevious = candidateJoiner;
                }
            }

            // In the SHV model a joiner that is not the SHV subtype throws instead of returning
            // false.
            var shvPrev = previousJoiner as ShvRoutingJoinerEntity
                ?? throw new InvalidOperationException("SHV専用の操作です。");
            var shvNew = newestJoiner as ShvRoutingJoinerEntity
                ?? throw new InvalidOperationException("SHV専用の操作です。");
            // The length of the part after the newest joiner depends on which way its secondary
            // connector points (see GetDownstreamComponentLengthMm).
            var shvNewDownstreamLengthMm = GetDownstreamComponentLengthMm(shvNew);

            // HD-only deletion is checked before convertibility and wins. It removes the busduct
            // and returns true without creating any unit.
            if (SHVUnitConversionDomainService.ShouldDeleteHD(
                shvPrev,
                shvNew,
                precedingBusduct,
                shvNewDownstreamLengthMm))
            {
                _busductService.Delete(precedingBusduct);
                LastOperationDeletedHdOnly = true;
                return true;
            }

            if (!SHVUnitConversionDomainService.IsConvertible(
                shvPrev,
                shvNew,
                precedingBusduct,
                shvNewDownstreamLengthMm))
            {
                return false;
            }

            return ExecuteConversion(shvPrev, shvNew, precedingBusduct, selectedPoint, previousSideOfPrevious);
        }
        else
        {
            // The general branch has no HD-only path and no extra elbow to delete.
            if (!UnitConversionDomainService.IsConvertible(previousJoiner, newestJoiner, precedingBusduct))
                return false;

            return ExecuteConversion(previousJoiner, newestJoiner, precedingBusduct, selectedPoint);
        }
    }

    /// <summary>
    /// 肘部ルート選択時だけ呼ぶ外部入口。
    /// </summary>
    public bool TryConvertShvElbowRoute(
        RoutingJoinerEntity newestElbowJoiner,
        RoutingJoinerEntity upstreamJoint,
        PositionValueObject selectedPoint,
        double? hdLengthBetweenJointsMm = null)
    {
        ArgumentNullException.ThrowIfNull(newestElbowJoiner);
        ArgumentNullException.ThrowIfNull(upstreamJoint);
        ArgumentNullException.ThrowIfNull(selectedPoint);
        LastOperationDeletedHdOnly = false;
        // Both flags are reset at entry, so a false return leaves no stale HD-only or elbow
        // result.
        LastDeletedElbow = null;

        if (_currentModel != ComponentModel.SHV)
            return false;
        if (newestElbowJoiner.JoinerType is not (JoinerTypeEnum.Elbow or JoinerTypeEnum.Return))
            return false;

        var components = _connectorComponentService.CreatedConnectorComponents;
        // Both joiners must still be in the created list; a missing one gives -1 and the method
        // returns false.
        var upstreamJointIndex = FindComponentIndexById(components, upstreamJoint.Id);
        var newestElbowIndex = FindComponentIndexById(components, newestElbowJoiner.Id);
        // The newest elbow must directly follow the upstream joint, and two more components must
        // come before it for the checks below.
        if (upstreamJointIndex < 0 || newestElbowIndex < 0 || newestElbowIndex != upstreamJointIndex + 1)
            return false;
        if (upstreamJointIndex < 2)
            return false;

        // [-3]=前回肘, [-2]=前回側ジョイント, [-1]=上流側ジョイント
        if (components[upstreamJointIndex - 1] is not RoutingJoinerEntity previousElbow
            || previousElbow.JoinerType != JoinerTypeEnum.BuiltInElbowPlace)
            return false;
        // The component two places before the upstream joint must be an Elbow or Return. It and
        // the newest elbow become the outer ends of the unit.
        if (components[upstreamJointIndex - 2] is not RoutingJoinerEntity previousDownstreamJoint
            || previousDownstreamJoint.JoinerType is not (JoinerTypeEnum.Elbow or JoinerTypeEnum.Return))
            return false;

        // Looks for a busduct whose ends lie within 1 mm of the built-in elbow's secondary
        // connector and the upstream joint's primary connector. If none is found, it falls back to
        // the service's latest busduct.
        var precedingBusduct = FindBusductBetweenJoiners(previousElbow, upstreamJoint) ?? _busductService.LatestBusduct;
        if (precedingBusduct is null)
            return false;

        // A caller-supplied HD length takes precedence; otherwise the straight-line distance
        // between the two joiners, in millimetres, is used.
        var hdMm = hdLengthBetweenJointsMm ?? GetDistanceBetweenJoinersMm(previousElbow, upstreamJoint);
        var previousSideShv = previousDownstreamJoint as ShvRoutingJoinerEntity
            ?? throw new InvalidOperationException("SHV専用の操作です。");
        var newestElbowShv = newestElbowJoiner as ShvRoutingJoinerEntity
            ?? throw new InvalidOperationException("SHV専用の操作です。");

        // As in TryConvert, HD-only deletion is checked before the elbow-pair conversion.
        if (SHVUnitConversionDomainService.ShouldDeleteHDByElbowPair(
                previousSideShv,
                newestElbowShv,
                hdMm))
        {
            _busductService.Delete(precedingBusduct);
            LastOperationDeletedHdOnly = true;
            return true;
        }
        if (!SHVUnitConversionDomainService.IsConvertibleByElbowPair(
                previousSideShv,
                newestElbowShv,
                hdMm))
        {
            return false;
        }

        // The outer Elbow/Return and the newest elbow are passed first and fourth and become the
        // unit's endpoints. All four joiners and the busduct are then deleted.
        return ExecuteShvElbowFiveComponentConversion(
            previousDownstreamJoint,
            previousElbow,
            upstreamJoint,
            newestElbowJoiner,
            precedingBusduct,
            selectedPoint);
    }

    /// <summary>
    /// 変換処理で保持したアプリケーション層の状態を全クリアする。
    /// </summary>
    public void ClearLastCreatedUnit()
    {
        // Called by the owner to reset all three reported results together.
        LastCreatedUnit = null;
        LastOperationDeletedHdOnly = false;
        LastDeletedElbow = null;
    }

    /// <summary>
    /// Uses the vertical length from HeightMm only when Z strictly dominates the direction. For
    /// example, (0,0,1) gives the vertical length, while (1,0,0), and a tie such as (0.6,0,0.6),
    /// give the horizontal length from WidthMm.
    /// </summary>
    private static double GetDownstreamComponentLengthMm(ShvRoutingJoinerEntity shvJoiner)
    {
        var direction = shvJoiner.SecondaryConnector.Direction;
        var absZ = Math.Abs(direction.Z);
        var absX = Math.Abs(direction.X);
        var absY = Math.Abs(direction.Y);

        if (absZ > absX && absZ > absY)
            return SHVUnitConversionDomainService.ComputeVlLengthMm(shvJoiner.HeightMm);

        return SHVUnitConversionDomainService.ComputeHlLengthMm(shvJoiner.WidthMm);
    }

    /// <summary>
    /// UNIT作成→BUSDUCT長さ調整→接続再設定→旧コンポーネント削除→BUSDUCT削除 の変換フローを実行する。
    /// </summary>
    /// <param name="elbowToDelete">
    /// SHVの場合に併せて削除するエルボコンポーネント。null（デフォルト）はエルボ削除なし。
    /// </param>
    private bool ExecuteConversion(
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner,
        RoutingBusductEntity targetBusduct,
        PositionValueObject selectedPoint,
        RoutingJoinerEntity? elbowToDelete = null)
    {
        // 1. UNIT作成（先に作る: BUSDUCT削除前にConnectorId情報を確定させる）
        if (!TryCreateUnitForConversion(previousJoiner, newestJoiner, selectedPoint, targetBusduct, out var createdUnit))
        {
            // A fallback during creation leaves nothing to undo. The results are cleared so that a
            // false return reports no unit or elbow.
            LastCreatedUnit = null;
            LastDeletedElbow = null;
            return false;
        }

        // In SHV the new unit's ends must lie within 5 mm of the previous joiner's primary origin
        // and the newest joiner's secondary origin. If they don't, the unit is deleted again so no
        // orphan remains.
        if (_currentModel == ComponentModel.SHV
            && !IsValidUnitEndpointMapping(createdUnit, previousJoiner, newestJoiner))
        {
            _connectorComponentService.DeleteUnit(createdUnit);
            LastCreatedUnit = null;
            LastDeletedElbow = null;
            return false;
        }

        // SHVの場合はUnitEntityのConnector順をGUI選択順（上流→下流）に並び替える。
        if (_currentModel == ComponentModel.SHV)
            createdUnit = NormalizeUnitConnectorOrder(createdUnit, previousJoiner, newestJoiner);
        // Published before the old components are deleted, so the caller sees the unit even though
        // the deletions below follow.
        LastCreatedUnit = createdUnit;

        if (_currentModel == ComponentModel.SHV)
        {
            // SHV: バスダクトのConnector構成は触らない。
            // 直前の配管（末尾の1個前）の終端コネクタをUNIT Origin位置まで移動させる。
            var busductsAfterUnitCreation = _busductService.CreatedBusducts;
            // The length is adjusted only when at least two busducts exist; the entry before the
            // last has its end moved to the unit's primary origin.
            if (busductsAfterUnitCreation.Count >= 2)
            {
                var precedingBusductBeforeUnit = busductsAfterUnitCreation[^2];
                _busductService.AdjustLength(precedingBusductBeforeUnit, createdUnit.PrimaryConnector.Origin);
            }
        }
        else
        {
            // SRS/VRS: 旧前方Connectorを新UNIT primaryに付け替えて、
            // 直前バスダクトの終端Originを同期させる。
            var oldPreviousConnector = _connectorRepository.GetConnectedConnector(previousJoiner.PrimaryConnector);

            // A null result means the previous joiner's primary was not connected; then nothing is
            // shortened or reconnected.
            if (oldPreviousConnector is not null)
            {
                var precedingDuct = _busductService.FindByConnector(oldPreviousConnector);
                // Only straight (HD) preceding busducts are shortened to the unit origin; other
                // shapes are reconnected without a length change.
                if (precedingDuct is RoutingBusductEntity precedingRouting
                    && precedingRouting.Shape == ComponentShape.HD)
                {
                    _busductService.AdjustLength(precedingDuct, createdUnit.PrimaryConnector.Origin);
                }

                // The connection is made after any length adjustment, so the shortened busduct is
                // the one linked to the unit's primary connector.
                _connectorRepository.Connect(oldPreviousConnector, createdUnit.PrimaryConnector);
            }
        }

        // 4. 旧コンポーネント削除
        _connectorComponentService.DeleteJoiner(previousJoiner);
        // The old joiners and the busduct are removed only after the unit exists and is connected,
        // because unit creation relies on them.
        _connectorComponentService.DeleteJoiner(newestJoiner);
        _busductService.Delete(targetBusduct);

        // 5. SHVの場合: エルボコンポーネントを削除
        if (elbowToDelete is not null)
        {
            // The extra elbow is deleted only on success and recorded so the caller can also
            // remove its model element.
            _connectorComponentService.DeleteJoiner(elbowToDelete);
            LastDeletedElbow = elbowToDelete;
        }

        return true;
    }

    private bool ExecuteShvElbowFiveComponentConversion(
        RoutingJoinerEntity previousElbowJoiner,
        RoutingJoinerEntity previousDownstreamJoint,
        RoutingJoinerEntity upstreamJoint,
        RoutingJoinerEntity newestElbowJoiner,
        RoutingBusductEntity targetBusduct,
        PositionValueObject selectedPoint)
    {
        if (!TryCreateUnitForConversion(
                previousElbowJoiner,
                newestElbowJoiner,
                selectedPoint,
                targetBusduct,
                out var createdUnit))
        {
            LastCreatedUnit = null;
            LastDeletedElbow = null;
            return false;
        }

        // This path is SHV-only, so the endpoint check always runs. The ends must match the first
        // and fourth joiners, not the inner two.
        if (!IsValidUnitEndpointMapping(createdUnit, previousElbowJoiner, newestElbowJoiner))
        {
            _connectorComponentService.DeleteUnit(createdUnit);
            LastCreatedUnit = null;
            LastDeletedElbow = null;
            return false;
        }

        createdUnit = NormalizeUnitConnectorOrder(createdUnit, previousElbowJoiner, newestElbowJoiner);
        LastCreatedUnit = createdUnit;
        // Recorded as the deleted elbow is the first joiner argument, the outer Elbow/Return.
        LastDeletedElbow = previousElbowJoiner;

        // 5要素（継手4つとバスダクト）を削除する。
        _connectorComponentService.DeleteJoiner(previousElbowJoiner);
        _connectorComponentService.DeleteJoiner(previousDownstreamJoint);
        _connectorComponentService.DeleteJoiner(upstreamJoint);
        _connectorComponentService.DeleteJoiner(newestElbowJoiner);
        _busductService.Delete(targetBusduct);

        return true;
    }

    private bool TryCreateUnitForConversion(
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner,
        PositionValueObject selectedPoint,
        RoutingBusductEntity precedingBusduct,
        [NotNullWhen(true)] out RoutingUnitEntity? createdUnit)
    {
        // The out value must be set before the try, because the catch path returns without
        // assigning it.
        createdUnit = null;

        try
        {
            // Only UnitCreationFallbackException is turned into false; any other exception from
            // CreateUnit reaches the caller.
            createdUnit = _connectorComponentService.CreateUnit(
                previousJoiner,
                newestJoiner,
                selectedPoint,
                precedingBusduct);
            return true;
        }
        catch (ObteRo.Domain.Unit.UnitCreationFallbackException)
        {
            // 変換条件外の配線（勾配など）は通常の新規フローにフォールバックする。
            return false;
        }
    }

    private static bool IsValidUnitEndpointMapping(
        RoutingUnitEntity unit,
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner)
    {
        var tolerance = UnitEndpointMatchToleranceMm / UnitConstants.MmPerFt;
        var previousTarget = previousJoiner.PrimaryConnector.Origin;
        var newestTarget = newestJoiner.SecondaryConnector.Origin;
        return HasUnitEndpointMapping(unit, previousTarget, newestTarget, tolerance);
    }

    internal static bool HasUnitEndpointMapping(
        RoutingUnitEntity unit,
        PositionValueObject upstreamTarget,
        PositionValueObject downstreamTarget,
        double toleranceFt)
    {
        // Accepts the unit in either orientation, with the primary at the upstream end or at the
        // downstream end. NormalizeUnitConnectorOrder then fixes the order.
        var forwardMatch =
            unit.PrimaryConnector.Origin.DistanceTo(upstreamTarget) <= toleranceFt
            && unit.SecondaryConnector.Origin.DistanceTo(downstreamTarget) <= toleranceFt;
        var reverseMatch =
            unit.SecondaryConnector.Origin.DistanceTo(upstreamTarget) <= toleranceFt
            && unit.PrimaryConnector.Origin.DistanceTo(downstreamTarget) <= toleranceFt;

        return forwardMatch || reverseMatch;
    }

    private static RoutingUnitEntity NormalizeUnitConnectorOrder(
        RoutingUnitEntity unit,
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner)
    {
        var tolerance = UnitEndpointMatchToleranceMm / UnitConstants.MmPerFt;
        var previousTarget = previousJoiner.PrimaryConnector.Origin;
        var newestTarget = newestJoiner.SecondaryConnector.Origin;
        // Delegates to the entity with the same targets and tolerance used by
        // IsValidUnitEndpointMapping, so a unit that passed that check can be ordered.
        return unit.NormalizeConnectorOrder(previousTarget, newestTarget, tolerance);
    }

    private static int FindComponentIndexById(
        IReadOnlyList<ConnectorComponentEntityBase> components,
        ElementIdValueObject id)
    {
        // Searches from the newest entry backwards, so the latest occurrence of an ID wins. It
        // returns -1 when the ID is absent.
        for (var i = components.Count - 1; i >= 0; i--)
        {
            if (components[i].Id.Equals(id))
                return i;
        }
        return -1;
    }

    private static double GetDistanceBetweenJoinersMm(
        RoutingJoinerEntity upstreamSideJoiner,
        RoutingJoinerEntity downstreamSideJoiner)
    {
        var upstreamConnector = upstreamSideJoiner.SecondaryConnector.Origin;
        var downstreamConnector = downstreamSideJoiner.PrimaryConnector.Origin;
        // DistanceTo is in feet, so multiplying by MmPerFt gives millimetres for the domain
        // service.
        return upstreamConnector.DistanceTo(downstreamConnector) * UnitConstants.MmPerFt;
    }

    private RoutingBusductEntity? FindBusductBetweenJoiners(
        RoutingJoinerEntity upstreamSideJoiner,
        RoutingJoinerEntity downstreamSideJoiner)
    {
        var upstreamConnector = upstreamSideJoiner.SecondaryConnector.Origin;
        var downstreamConnector = downstreamSideJoiner.PrimaryConnector.Origin;
        // A 1 mm tolerance, stricter than the 5 mm used for unit endpoints.
        var tolerance = 1.0 / UnitConstants.MmPerFt;

        var busducts = _busductService.CreatedBusducts;
        // Searched newest first, so the most recently created matching busduct is returned, in
        // either direction.
        for (var i = busducts.Count - 1; i >= 0; i--)
        {
            var busduct = busducts[i];
            var startConnector = busduct.PrimaryConnector.Origin;
            var endConnector = busduct.SecondaryConnector.Origin;

            var forwardMatch =
                startConnector.DistanceTo(upstreamConnector) <= tolerance
                && endConnector.DistanceTo(downstreamConnector) <= tolerance;
            var reverseMatch =
                startConnector.DistanceTo(downstreamConnector) <= tolerance
                && endConnector.DistanceTo(upstreamConnector) <= tolerance;

            if (forwardMatch || reverseMatch)
                return busduct;
        }

        // Null lets the caller fall back to the latest busduct.
        return null;
    }
}
