/*
 * Merges two routing components that meet at a joiner into a single component. The expected call
 * sequence is: SelectJoinerForRouteJoin picks the joiner, then GetConnectedComponents finds the
 * parts on each side of it, then ValidateJointRouteConditions checks them. After that,
 * GetTerminalConnectors reads what lies beyond each part, then ExecuteJoint builds the merged
 * part, and ConnectMergeResult links it to those terminals. GetTerminalConnectors has to run while
 * the joiner and its parts still exist, because ExecuteJoint deletes them once the merge succeeds.
 * ExecuteJoint chooses one of three merge paths from the two parts' shapes. Before creating
 * anything, it loads the joiner's structural parameters into the duct or unit repository.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Unit;

namespace ObteRo.Application.Routing;

/// <summary>
/// ルート継ぎ手結合を実行するアプリケーションサービス。
/// </summary>
public class JointRouteApplicationService
{
    /// <summary>
    /// The constructor guarantees that none of these five collaborators is null, so no method
    /// checks them again.
    /// </summary>
    private readonly IJoinerSelector _joinerSelector;
    private readonly IConnectorRepository _connectorRepository;
    private readonly IDuctRepository _ductRepository;
    private readonly IShvJoinerRepository _joinerRepository;
    private readonly IShvUnitRepository _unitRepository;

    /// <summary>
    /// JointRouteApplicationServiceのコンストラクタ。
    /// </summary>
    /// <param name="joinerSelector">継ぎ手選択サービス</param>
    /// <param name="connectorRepository">コネクタリポジトリ</param>
    /// <param name="ductRepository">ダクトリポジトリ</param>
    /// <param name="joinerRepository">継ぎ手リポジトリ</param>
    /// <param name="unitRepository">ユニットリポジトリ</param>
    public JointRouteApplicationService(
        IJoinerSelector joinerSelector,
        IConnectorRepository connectorRepository,
        IDuctRepository ductRepository,
        IShvJoinerRepository joinerRepository,
        IShvUnitRepository unitRepository)
    {
        ArgumentNullException.ThrowIfNull(joinerSelector);
        ArgumentNullException.ThrowIfNull(connectorRepository);
        ArgumentNullException.ThrowIfNull(ductRepository);
        ArgumentNullException.ThrowIfNull(joinerRepository);
        ArgumentNullException.ThrowIfNull(unitRepository);

        _joinerSelector = joinerSelector;
        _connectorRepository = connectorRepository;
        _ductRepository = ductRepository;
        _joinerRepository = joinerRepository;
        _unitRepository = unitRepository;
    }

    /// <summary>
    /// ルート継ぎ手を選択します。
    /// </summary>
    /// <returns>選択されたルート継ぎ手、見つからない場合はnull</returns>
    public RoutingJoinerEntity? SelectJoinerForRouteJoin()
    {
        return _joinerSelector.SelectJoinerForRouteJoin();
    }

    /// <summary>
    /// 継ぎ手結合条件を検証します。
    /// </summary>
    /// <param name="joiner">継ぎ手</param>
    /// <param name="primaryComponent">1次側の接続部材</param>
    /// <param name="secondaryComponent">2次側の接続部材</param>
    /// <returns>条件を満たしているかとエラーメッセージのタプル</returns>
    public (bool isValid, string? errorMessage) ValidateJointRouteConditions(
        RoutingJoinerEntity joiner,
        IRoutingComponent primaryComponent,
        IRoutingComponent secondaryComponent)
    {
        ArgumentNullException.ThrowIfNull(joiner);
        ArgumentNullException.ThrowIfNull(primaryComponent);
        ArgumentNullException.ThrowIfNull(secondaryComponent);

        // Checks run in order: the general joint rules first, then the SHV-specific rules, then
        // the elbow orientation check. The first failure's message is returned and the later
        // checks are skipped.
        var (isValid, errorMessage) = JointRouteDomainService.ValidateJointRouteConditions(
            joiner,
            primaryComponent,
            secondaryComponent);
        if (!isValid)
            return (false, errorMessage);

        var (isShvValid, shvErrorMessage) = SHVJointRouteDomainService.ValidateSHVJointRouteConditions(
            joiner,
            primaryComponent,
            secondaryComponent);
        if (!isShvValid)
            return (false, shvErrorMessage);

        // The orientation check applies only when the domain service says it is required and both
        // sides are ShvRoutingJoinerEntity elbows. It compares the indices of each elbow's
        // connector that faces the joiner.
        if (SHVJointRouteDomainService.IsElbowOrientationCheckRequired(joiner.JoinerType, primaryComponent, secondaryComponent)
            && primaryComponent is ShvRoutingJoinerEntity primaryElbow
            && secondaryComponent is ShvRoutingJoinerEntity secondaryElbow)
        {
            var primaryConnectedConnector = _connectorRepository.GetConnectedConnector(joiner.PrimaryConnector);
            var secondaryConnectedConnector = _connectorRepository.GetConnectedConnector(joiner.SecondaryConnector);

            // If either joiner connector has nothing attached, the orientation check is skipped
            // and validation passes.
            if (primaryConnectedConnector is not null
                && secondaryConnectedConnector is not null
                && SHVJointRouteDomainService.IsNonConvertibleElbowOrientation(
                    primaryElbow,
                    primaryConnectedConnector.Index,
                    secondaryElbow,
                    secondaryConnectedConnector.Index))
            {
                return (false, SHVJointRouteDomainService.IncompatibleComponentsErrorMessage);
            }
        }

        return (true, null);
    }

    /// <summary>
    /// 継ぎ手の両端に接続されている構成部材を取得します。
    /// </summary>
    /// <param name="joiner">継ぎ手</param>
    /// <returns>1次側・2次側の構成部材のタプル。接続がない場合は該当側がnull</returns>
    public (IRoutingComponent? primary, IRoutingComponent? secondary) GetConnectedComponents(
        RoutingJoinerEntity joiner)
    {
        ArgumentNullException.ThrowIfNull(joiner);

        // Each side is resolved independently, so one side can be null while the other is found.
        var primary = GetConnectedComponent(joiner.PrimaryConnector);
        var secondary = GetConnectedComponent(joiner.SecondaryConnector);

        return (primary, secondary);
    }

    /// <summary>
    /// 継ぎ手を削除した際の両端の終端コネクタ（接続先）を取得します。
    /// </summary>
    /// <param name="joiner">継ぎ手</param>
    /// <param name="primaryComponent">1次側の接続部材（事前取得済み）</param>
    /// <param name="secondaryComponent">2次側の接続部材（事前取得済み）</param>
    /// <returns>1次側・2次側の終端コネクタのタプル</returns>
    public (ConnectorEntity? primaryOppositeConnected, ConnectorEntity? secondaryOppositeConnected) GetTerminalConnectors(
        RoutingJoinerEntity joiner,
        IRoutingComponent primaryComponent,
        IRoutingComponent secondaryComponent)
    {
        ArgumentNullException.ThrowIfNull(joiner);
        ArgumentNullException.ThrowIfNull(primaryComponent);
        ArgumentNullException.ThrowIfNull(secondaryComponent);

        // For each side, this finds the part's connector at the far end from the joiner, then
        // whatever is attached to it. A side is null when the far connector cannot be found or
        // nothing is attached to it.
        var primaryOppositeConnector = GetOppositeConnector(primaryComponent, joiner.PrimaryConnector);
        var secondaryOppositeConnector = GetOppositeConnector(secondaryComponent, joiner.SecondaryConnector);

        var primaryOppositeConnected = primaryOppositeConnector is not null
            ? _connectorRepository.GetConnectedConnector(primaryOppositeConnector)
            : null;

        var secondaryOppositeConnected = secondaryOppositeConnector is not null
            ? _connectorRepository.GetConnectedConnector(secondaryOppositeConnector)
            : null;

        return (primaryOppositeConnected, secondaryOppositeConnected);
    }

    /// <summary>
    /// ルート継ぎ手の結合を実行します。
    /// </summary>
    /// <param name="joiner">継ぎ手</param>
    /// <param name="primaryComponent">1次側の接続部材</param>
    /// <param name="secondaryComponent">2次側の接続部材</param>
    /// <returns>作成された構成部材と接続コネクタのタプル。中止または失敗した場合はnull</returns>
    public (IRoutingComponent component, ConnectorEntity? startConnector, ConnectorEntity? endConnector)? ExecuteJoint(
        RoutingJoinerEntity joiner,
        IRoutingComponent primaryComponent,
        IRoutingComponent secondaryComponent)
    {
        ArgumentNullException.ThrowIfNull(joiner);
        ArgumentNullException.ThrowIfNull(primaryComponent);
        ArgumentNullException.ThrowIfNull(secondaryComponent);

        // These parameters feed duct creation in the HD-HD path. The Elbow-Elbow path sets the
        // same values separately on the unit repository.
        _ductRepository.SetStructuralParameters(
            joiner.Model,
            joiner.WiringSystem,
            joiner.Material,
            joiner.RatedCurrent,
            joiner.RatedVoltage);

        // A pattern without a case here returns null before anything is created or deleted.
        var pattern = SHVJointRouteDomainService.DetermineJointMergePattern(
            primaryComponent.Shape,
            secondaryComponent.Shape);

        return pattern switch
        {
            JointMergePatternEnum.HdHd =>
                ExecuteHdHd(joiner, primaryComponent, secondaryComponent),
            JointMergePatternEnum.ElbowHd =>
                ExecuteElbowHd(joiner, primaryComponent, secondaryComponent),
            JointMergePatternEnum.ElbowElbow =>
                ExecuteElbowElbow(joiner, primaryComponent, secondaryComponent),
            _ => null
        };
    }

    /// <summary>
    /// 結合結果の構成部材を、結合元の起点/終点コネクタへ接続します。
    /// </summary>
    /// <param name="result">結合処理の戻り値</param>
    /// <param name="startConnector">1次側の接続先終端コネクタ（null の場合は接続しない）</param>
    /// <param name="endConnector">2次側の接続先終端コネクタ（null の場合は接続しない）</param>
    public void ConnectMergeResult(
        (IRoutingComponent component, ConnectorEntity? startConnector, ConnectorEntity? endConnector) result,
        ConnectorEntity? startConnector,
        ConnectorEntity? endConnector)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Connections keep the primary-to-secondary direction: the outer start links to the
        // result's start, and the result's end links to the outer end. A side is left unconnected
        // when either of its connectors is null.
        if (startConnector != null && result.startConnector is not null)
        {
            _connectorRepository.Connect(startConnector, result.startConnector);
        }

        if (result.endConnector is not null && endConnector != null)
        {
            _connectorRepository.Connect(result.endConnector, endConnector);
        }
    }

    /// <summary>
    /// 直線同士を1本の直線ダクトに結合します。
    /// </summary>
    /// <param name="joiner">継ぎ手</param>
    /// <param name="primaryComponent">1次側の接続部材</param>
    /// <param name="secondaryComponent">2次側の接続部材</param>
    /// <returns>作成されたダクトと接続コネクタのタプル。失敗した場合はnull</returns>
    private (IRoutingComponent component, ConnectorEntity? startConnector, ConnectorEntity? endConnector)? ExecuteHdHd(
        RoutingJoinerEntity joiner,
        IRoutingComponent primaryComponent,
        IRoutingComponent secondaryComponent)
    {
        // The new duct runs from the primary straight's far connector to the secondary straight's
        // far connector, so it covers both straights and the joiner between them. For example, far
        // ends at x=0 and x=3000 give one duct spanning 0 to 3000.
        var primaryOppositeConnector = GetOppositeConnector(primaryComponent, joiner.PrimaryConnector);
        var secondaryOppositeConnector = GetOppositeConnector(secondaryComponent, joiner.SecondaryConnector);
        // If either far connector cannot be resolved, the method returns null before anything is
        // created or deleted.
        if (primaryOppositeConnector == null || secondaryOppositeConnector == null)
            return null;

        var startPoint = primaryOppositeConnector.Origin;
        var endPoint = secondaryOppositeConnector.Origin;
        var busduct = _ductRepository.CreateByTwoPoints(startPoint, endPoint, "HD", joiner.PrimaryConnector);
        if (busduct == null)
            return null;

        // Deletion happens only after the duct is created, so a failed creation leaves the joiner
        // and both straights in place.
        _joinerRepository.Delete(joiner);
        DeleteComponent(primaryComponent);
        DeleteComponent(secondaryComponent);

        return (busduct, busduct.PrimaryConnector, busduct.SecondaryConnector);
    }

    /// <summary>
    /// Elbowと直線を結合し、Elbow腕を直線の長さ分延長します。
    /// </summary>
    /// <param name="joiner">継ぎ手</param>
    /// <param name="primaryComponent">1次側の接続部材</param>
    /// <param name="secondaryComponent">2次側の接続部材</param>
    /// <returns>延長された構成部材と接続コネクタのタプル。失敗した場合はnull</returns>
    private (IRoutingComponent component, ConnectorEntity? startConnector, ConnectorEntity? endConnector)? ExecuteElbowHd(
        RoutingJoinerEntity joiner,
        IRoutingComponent primaryComponent,
        IRoutingComponent secondaryComponent)
    {
        // Any shape other than Straight on the primary side makes the primary part the elbow.
        // Otherwise the secondary part is treated as the elbow.
        var isPrimaryElbow = primaryComponent.Shape != ComponentShape.Straight;
        var elbow = isPrimaryElbow ? primaryComponent : secondaryComponent;
        var straight = isPrimaryElbow ? secondaryComponent : primaryComponent;
        var elbowSideJoinerConnector = isPrimaryElbow ? joiner.PrimaryConnector : joiner.SecondaryConnector;

        // This is the elbow connector that faces the joiner. Its Index selects which arm gets
        // lengthened.
        var elbowConnectedConnector = _connectorRepository.GetConnectedConnector(elbowSideJoinerConnector);
        if (elbowConnectedConnector == null)
            return null;

        // The straight's length is needed for the extension, so a straight that is not a
        // RoutingBusductEntity aborts the merge.
        if (straight is not RoutingBusductEntity straightDuct)
            return null;

        var additionalLengthMm = straightDuct.LengthMm;

        // Unlike the other two paths, this one deletes the joiner and the straight before
        // extending. If the extension then returns null, those deletions have already taken place.
        _joinerRepository.Delete(joiner);
        DeleteComponent(straight);

        // The arm grows by exactly the straight's length. For example, a 500 mm straight adds 500
        // mm to the arm facing it.
        var extended = ExtendElbowArm(elbow, elbowConnectedConnector.Index, additionalLengthMm);
        if (extended is not IDualConnectorComponent dualConnectorComponent)
            return null;

        // The connector with the same index as the one that faced the joiner is the end of the
        // lengthened arm. That end now reaches where the straight's far end was.
        var extendedConnector = dualConnectorComponent.PrimaryConnector.Index == elbowConnectedConnector.Index
            ? dualConnectorComponent.PrimaryConnector
            : dualConnectorComponent.SecondaryConnector;

        // When the elbow was the secondary part, the lengthened arm points toward the primary side
        // and becomes the start connector. When it was the primary part, the arm becomes the end
        // connector, and ConnectMergeResult links it to the terminal beyond the removed straight.
        if (!isPrimaryElbow)
            return (extended, extendedConnector, null);

        return (extended, null, extendedConnector);
    }

    /// <summary>
    /// Elbow同士を1つのユニットに変換して結合します。
    /// </summary>
    /// <param name="joiner">継ぎ手</param>
    /// <param name="primaryComponent">1次側の接続部材</param>
    /// <param name="secondaryComponent">2次側の接続部材</param>
    /// <returns>作成されたユニットと接続コネクタのタプル。失敗した場合はnull</returns>
    private (IRoutingComponent component, ConnectorEntity? startConnector, ConnectorEntity? endConnector)? ExecuteElbowElbow(
        RoutingJoinerEntity joiner,
        IRoutingComponent primaryComponent,
        IRoutingComponent secondaryComponent)
    {
        // Only two SHV elbows can be converted to a unit. Any other part types return null without
        // changes.
        if (primaryComponent is not ShvRoutingJoinerEntity primaryElbow
            || secondaryComponent is not ShvRoutingJoinerEntity secondaryElbow)
            return null;

        // These are the elbow connectors facing the joiner. Both are required, because their
        // indices determine each elbow's opposite arm and its normalization.
        var primaryConnectedConnector = _connectorRepository.GetConnectedConnector(joiner.PrimaryConnector);
        var secondaryConnectedConnector = _connectorRepository.GetConnectedConnector(joiner.SecondaryConnector);
        if (primaryConnectedConnector == null || secondaryConnectedConnector == null)
            return null;

        var primaryOppositeConnector = primaryElbow.GetOppositeConnector(primaryConnectedConnector.Index);
        var secondaryOppositeConnector = secondaryElbow.GetOppositeConnector(secondaryConnectedConnector.Index);
        // A terminal may be null when an elbow's outer arm is unattached. Normalization receives
        // that null as it is.
        var primaryTerminalConnector = _connectorRepository.GetConnectedConnector(primaryOppositeConnector);
        var secondaryTerminalConnector = _connectorRepository.GetConnectedConnector(secondaryOppositeConnector);

        // The boolean marks which elbow is on the primary side (true) and which is on the
        // secondary side (false).
        var normalizedPrimary = SHVUnitConversionDomainService.NormalizeForUnitConversion(
            primaryElbow,
            primaryConnectedConnector.Index,
            true,
            primaryTerminalConnector);
        var normalizedSecondary = SHVUnitConversionDomainService.NormalizeForUnitConversion(
            secondaryElbow,
            secondaryConnectedConnector.Index,
            false,
            secondaryTerminalConnector);

        var unitType = SHVUnitConversionDomainService.DetermineUnitType(normalizedPrimary, normalizedSecondary, null);

        _unitRepository.SetStructuralParameters(
            joiner.Model,
            joiner.WiringSystem,
            joiner.Material,
            joiner.RatedCurrent,
            joiner.RatedVoltage);

        // The reference point is the secondary terminal's origin. If nothing is attached there, it
        // falls back to the secondary elbow's own far connector.
        PositionValueObject referencePoint = secondaryTerminalConnector?.Origin ?? secondaryOppositeConnector.Origin;
        var selectedPoint = SHVJointRouteDomainService.DetermineSelectedPoint(unitType, referencePoint, joiner.Position);

        // The joiner and both elbows are deleted only after the unit is created successfully.
        var unit = _unitRepository.Create(normalizedPrimary, normalizedSecondary, selectedPoint, unitType);
        if (unit == null)
            return null;

        _joinerRepository.Delete(joiner);
        DeleteComponent(primaryComponent);
        DeleteComponent(secondaryComponent);

        return (unit, unit.PrimaryConnector, unit.SecondaryConnector);
    }

    /// <summary>
    /// コネクタに接続されている構成部材を取得します。
    /// </summary>
    /// <param name="connector">継ぎ手のコネクタ</param>
    /// <returns>接続部材、接続がない場合はnull</returns>
    private IRoutingComponent? GetConnectedComponent(ConnectorEntity connector)
    {
        // The lookup order is duct, then joiner, then unit, and the first match wins. A duct whose
        // shape is not a joint-route target is ignored, so the search continues with joiners and
        // units.
        var connectedConnector = _connectorRepository.GetConnectedConnector(connector);
        if (connectedConnector is null)
            return null;

        // 接続先コネクタからダクトを検索
        if (_ductRepository.FindByConnector(connectedConnector) is IRoutingComponent duct
            && JointRouteDomainService.IsJointRouteTargetDuct(duct.Shape))
        {
            return duct;
        }

        // ダクトが見つからない場合は継ぎ手・ユニットを検索
        if (_joinerRepository.FindByConnector(connectedConnector) is { } joiner)
        {
            return joiner;
        }

        return _unitRepository.FindByConnector(connectedConnector);
    }

    /// <summary>
    /// 構成部材の接続コネクタチェーンからもう一方のコネクタを取得します。
    /// </summary>
    /// <param name="component">構成部材</param>
    /// <param name="joinerConnector">継ぎ手側のコネクタ</param>
    /// <returns>部材側のコネクタ、見つからない場合はnull</returns>
    private ConnectorEntity? GetOppositeConnector(IRoutingComponent component, ConnectorEntity joinerConnector)
    {
        // The opposite end is chosen by comparing connector indices, not object identity. For
        // example, with primary index 0 and secondary index 1, a joiner attached at index 0 yields
        // the secondary connector.
        var primarySecondary = _connectorRepository.GetPrimaryAndSecondaryConnectors(component.Id);
        if (primarySecondary == null)
            return null;

        var connectedConnector = _connectorRepository.GetConnectedConnector(joinerConnector);
        if (connectedConnector == null)
            return null;

        // If the attached index differs from the primary's index, the primary connector is
        // returned. This includes the case where it matches neither index.
        if (primarySecondary.Value.primary.Index != connectedConnector.Index)
            return primarySecondary.Value.primary;

        return primarySecondary.Value.secondary;
    }

    /// <summary>
    /// 構成部材を具象型に応じて削除します。
    /// </summary>
    private void DeleteComponent(IRoutingComponent component)
    {
        // IDuctEntity is tested first. A component that matches none of the three cases is left
        // undeleted and no error is raised.
        switch (component)
        {
            case IDuctEntity duct:
                _ductRepository.Delete(duct);
                break;
            case RoutingJoinerEntity joiner:
                _joinerRepository.Delete(joiner);
                break;
            case RoutingUnitEntity unit:
                _unitRepository.Delete(unit);
                break;
        }
    }

    /// <summary>
    /// Elbow腕を指定方向に延長します。
    /// 継ぎ手タイプとユニットタイプに対応します。
    /// </summary>
    private IRoutingComponent? ExtendElbowArm(IRoutingComponent elbow, int targetConnectorIndex, double additionalLengthMm)
    {
        // Only SHV joiner and unit elbows can be extended. Any other type yields null, which makes
        // ExecuteElbowHd return null.
        return elbow switch
        {
            ShvRoutingJoinerEntity elbowJoiner => _joinerRepository.ExtendArm(elbowJoiner, targetConnectorIndex, additionalLengthMm),
            ShvRoutingUnitEntity elbowUnit => _unitRepository.ExtendArm(elbowUnit, targetConnectorIndex, additionalLengthMm),
            _ => null
        };
    }
}
