/*
 * Creates joiners and units through two repositories and keeps an in-memory list of the components
 * it has created. SetStructuralParameters must run first: it stores the model and passes the same
 * parameters to both repositories, and every creation call then checks the model with
 * EnsureModelConfigured. Joiner creation goes through CreateJoinerCore, which picks a joiner type
 * unless one is forced, creates the joiner at the previous point, and then applies a primary and a
 * secondary rotation. The tracking list is a shared, creation-ordered record. CreateJoiner,
 * CreateJoinerWithType and CreateUnit append to it; preview creation does not; the delete methods
 * remove entries by Id; Reset and RollbackCreatedComponentsToCount shorten it.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Unit;

namespace ObteRo.Application.ConnectorComponent;
/// <summary>
/// 配線部品アプリケーションサービス
/// </summary>
public class ConnectorComponentApplicationService
{
    /// <summary>
    /// Both repositories receive identical structural parameters in SetStructuralParameters. The
    /// joiner repository also creates, rotates, finds and deletes joiners, and the unit repository
    /// creates and deletes units.
    /// </summary>
    private readonly IJoinerRepository _joinerRepository;
    private readonly IUnitRepository _unitRepository;
    /// <summary>
    /// Stays at its default until SetStructuralParameters runs; EnsureModelConfigured treats
    /// None and Unknown as not set.
    /// </summary>
    private ComponentModel _currentModel;

    // 作成した配線部品を追跡するリスト
    private readonly List<ConnectorComponentEntityBase> _createdConnectorComponents = [];

    /// <summary>
    /// コンストラクター
    /// </summary>
    /// <param name="joinerRepository">継手リポジトリ</param>
    /// <param name="unitRepository">ユニットリポジトリ</param>
    public ConnectorComponentApplicationService(
        IJoinerRepository joinerRepository,
        IUnitRepository unitRepository)
    {
        ArgumentNullException.ThrowIfNull(joinerRepository);
        ArgumentNullException.ThrowIfNull(unitRepository);

        _joinerRepository = joinerRepository;
        _unitRepository = unitRepository;
    }

    /// <summary>
    /// 作成された配線部品の一覧
    /// </summary>
    public IReadOnlyList<ConnectorComponentEntityBase> CreatedConnectorComponents => _createdConnectorComponents.AsReadOnly();

    /// <summary>
    /// 配線部品の構造パラメータを設定する
    /// </summary>
    /// <param name="model">型式</param>
    /// <param name="wiringSystem">配線方式</param>
    /// <param name="material">材質</param>
    /// <param name="ratedCurrent">定格電流</param>
    /// <param name="ratedVoltage">定格電圧</param>
    public void SetStructuralParameters(
        ComponentModel model,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage)
    {
        // 型式を保存
        _currentModel = model;

        // The model is stored before the repositories are called, so the stored value is the one
        // EnsureModelConfigured checks. If None or Unknown is passed, it is stored as given, and
        // every later creation call throws.
        _joinerRepository.SetStructuralParameters(model, wiringSystem, material, ratedCurrent, ratedVoltage);
        _unitRepository.SetStructuralParameters(model, wiringSystem, material, ratedCurrent, ratedVoltage);
    }

    /// <summary>
    /// 継手を作成する（経路特定機能）
    /// </summary>
    /// <param name="sourceConnector">接続元コネクタ</param>
    /// <param name="previousPoint">前の指示点</param>
    /// <param name="targetPoint">対象指示点</param>
    /// <returns>作成された継手</returns>
    public RoutingJoinerEntity CreateJoiner(
        ConnectorEntity sourceConnector,
        PositionValueObject previousPoint,
        PositionValueObject targetPoint)
    {
        ArgumentNullException.ThrowIfNull(sourceConnector);
        ArgumentNullException.ThrowIfNull(previousPoint);
        ArgumentNullException.ThrowIfNull(targetPoint);

        // Unlike the preview path, the result is appended to the tracking list, so it can later be
        // cut by RollbackCreatedComponentsToCount or removed by Id in DeleteJoiner.
        var joiner = CreateJoinerCore(sourceConnector, previousPoint, targetPoint);

        // 作成した配線部品をリストに追加
        _createdConnectorComponents.Add(joiner);

        return joiner;
    }

    /// <summary>
    /// 継手を作成する（型式指定版）
    /// </summary>
    /// <param name="sourceConnector">接続元コネクタ</param>
    /// <param name="previousPoint">前の指示点</param>
    /// <param name="targetPoint">対象指示点</param>
    /// <param name="joinerType">使用する継手タイプ</param>
    /// <param name="preserveRoll">S型の場合、Roll軸を0°化しない（S型自動接続専用）</param>
    /// <param name="knownTargetDirection">完了直後の継手位置から確定した実方向を渡す場合に指定する</param>
    /// <returns>作成された継手</returns>
    public RoutingJoinerEntity CreateJoinerWithType(
        ConnectorEntity sourceConnector,
        PositionValueObject previousPoint,
        PositionValueObject targetPoint,
        JoinerTypeEnum joinerType,
        bool preserveRoll = false,
        DirectionValueObject? knownTargetDirection = null)
    {
        ArgumentNullException.ThrowIfNull(sourceConnector);
        ArgumentNullException.ThrowIfNull(previousPoint);
        ArgumentNullException.ThrowIfNull(targetPoint);

        // The given joinerType becomes the forced type, so DetermineJoinerType is skipped.
        // preserveRoll and knownTargetDirection are only passed on to the rotation step.
        var joiner = CreateJoinerCore(sourceConnector, previousPoint, targetPoint, joinerType, preserveRoll, knownTargetDirection);

        // 作成した配線部品をリストに追加
        _createdConnectorComponents.Add(joiner);

        return joiner;
    }

    /// <summary>
    /// プレビュー用の継手を作成する（レンダリングのたびに呼ばれるのでリストに追加しない）
    /// </summary>
    public RoutingJoinerEntity CreateJoinerForPreview(
        ConnectorEntity sourceConnector,
        PositionValueObject previousPoint,
        PositionValueObject targetPoint)
    {
        ArgumentNullException.ThrowIfNull(sourceConnector);
        ArgumentNullException.ThrowIfNull(previousPoint);
        ArgumentNullException.ThrowIfNull(targetPoint);

        // The result is not tracked, so repeated previews never change the counts used by
        // RollbackCreatedComponentsToCount.
        return CreateJoinerCore(sourceConnector, previousPoint, targetPoint);
    }

    /// <summary>
    /// 継手作成の共通ロジック
    /// </summary>
    private RoutingJoinerEntity CreateJoinerCore(
        ConnectorEntity sourceConnector,
        PositionValueObject previousPoint,
        PositionValueObject targetPoint,
        JoinerTypeEnum? forcedJoinerType = null,
        bool preserveRoll = false,
        DirectionValueObject? knownTargetDirection = null)
    {
        // This check runs before any repository call, so a missing model throws
        // InvalidOperationException and nothing is created. A forced type bypasses
        // DetermineJoinerType; otherwise the type comes from the source connector, the target
        // point, the current model and any known direction.
        EnsureModelConfigured();

        // 継手タイプを決定（外部指定があればそれを使用）
        var joinerType = forcedJoinerType
            ?? JoinerTypeDeterminationService.DetermineJoinerType(sourceConnector, targetPoint, _currentModel, knownTargetDirection);

        // 継手を作成
        var joiner = _joinerRepository.Create(previousPoint, joinerType);

        // 継手回転計算サービスを使用して回転を計算・適用
        joiner = ApplyJoinerRotations(joiner, sourceConnector, previousPoint, targetPoint, joinerType, preserveRoll, knownTargetDirection);

        // Each Rotate result replaces the local reference, so the caller gets whatever the last
        // applied Rotate returned.
        return joiner;
    }

    /// <summary>
    /// 継手に回転を適用する
    /// </summary>
    /// <param name="joiner">回転対象の継手</param>
    /// <param name="sourceConnector">接続元コネクタ</param>
    /// <param name="previousPoint">前の指示点</param>
    /// <param name="targetPoint">対象指示点</param>
    /// <param name="joinerType">継手タイプ</param>
    /// <param name="preserveRoll">S型の場合、Roll軸を0°化しない</param>
    /// <param name="knownTargetDirection">完了継手から確定した実方向</param>
    /// <returns>回転適用後の継手</returns>
    private RoutingJoinerEntity ApplyJoinerRotations(
        RoutingJoinerEntity joiner,
        ConnectorEntity sourceConnector,
        PositionValueObject previousPoint,
        PositionValueObject targetPoint,
        JoinerTypeEnum joinerType,
        bool preserveRoll = false,
        DirectionValueObject? knownTargetDirection = null)
    {
        // 操作の基準となる基準配線面の実値を算出
        var primaryBasisY = CalculateBasisY(sourceConnector);

        // ターゲット方向を求める
        var targetDirection = _currentModel == ComponentModel.SHV
            ? previousPoint.DirectionTo(targetPoint)
            : JoinerTypeDeterminationService.ResolveTargetDirectionForJoinerType(sourceConnector, targetPoint, joinerType, knownTargetDirection);

        // The target direction chosen above depends on the model. SHV uses the straight direction
        // from the previous point to the target; other models resolve it from the joiner type. The
        // primary rotation compares the source connector's direction with the new joiner's primary
        // connector direction, and when the service returns null, Rotate is skipped.
        var primaryRotation = JoinerRotationCalculationService.CalculatePrimaryRotation(
            sourceConnector.Direction,
            joiner.PrimaryConnector.Direction);
        if (primaryRotation != null)
            joiner = _joinerRepository.Rotate(joiner, primaryRotation);

        // ２番目の回転を計算・適用
        var secondaryRotation = JoinerRotationCalculationService.CalculateSecondaryRotation(
            sourceConnector.Direction,
            primaryBasisY,
            joiner.SecondaryConnector.Direction,
            CalculateBasisY(joiner.SecondaryConnector),
            targetDirection,
            joinerType,
            preserveRoll);
        // The secondary rotation is computed after the primary one is applied. Its inputs
        // therefore come from the already rotated joiner: the secondary connector's direction and
        // its basis. Computing both rotations up front would use the orientation from before the
        // primary rotation.
        if (secondaryRotation != null)
            joiner = _joinerRepository.Rotate(joiner, secondaryRotation);

        return joiner;
    }

    /// <summary>
    /// コネクタの実効的な平面法線（Y方向）を計算する
    /// コネクター方向ベクトル × 平面法線の外積で算出する
    /// </summary>
    private static DirectionValueObject CalculateBasisY(ConnectorEntity connector)
    {
        // Example: a direction of (1,0,0) crossed with a normal of (0,0,1) gives (0,-1,0), which
        // is already unit length and is returned as the basis.
        var crossProduct = connector.Direction.CrossProduct(connector.PlaneNormal);
        // When the direction is parallel to the plane normal, the cross product is zero and has no
        // direction to normalize, so the normalized plane normal is used instead.
        if (!crossProduct.IsZero())
            return crossProduct.Normalize();
        // 外積がゼロの場合: 方向と法線が直線上にある場合
        return connector.PlaneNormal.Normalize();
    }

    /// <summary>
    /// ユニットを作成する（経路特定機能）
    /// </summary>
    /// <param name="previousJoiner">ひとつ前の継手</param>
    /// <param name="newestJoiner">新しく決定した継手</param>
    /// <param name="selectedPoint">指示された点</param>
    /// <param name="precedingBusduct">前導体（先行導体変更時に指定）</param>
    /// <returns>作成されたユニット</returns>
    public RoutingUnitEntity CreateUnit(
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner,
        PositionValueObject selectedPoint,
        RoutingBusductEntity? precedingBusduct = null)
    {
        ArgumentNullException.ThrowIfNull(previousJoiner);
        ArgumentNullException.ThrowIfNull(newestJoiner);
        ArgumentNullException.ThrowIfNull(selectedPoint);
        // Under SHV, both joiners must be ShvRoutingJoinerEntity and the SHV conversion service
        // decides the unit type. If either joiner is another type, InvalidOperationException is
        // thrown before any unit is created. Other models use UnitConversionDomainService.
        // precedingBusduct may be null in both cases and is passed through.
        EnsureModelConfigured();

        // ユニットタイプを決定
        var unitType = _currentModel == ComponentModel.SHV
            ? SHVUnitConversionDomainService.DetermineUnitType(
                previousJoiner as ShvRoutingJoinerEntity
                    ?? throw new InvalidOperationException("SHV専用の操作です。"),
                newestJoiner as ShvRoutingJoinerEntity
                    ?? throw new InvalidOperationException("SHV専用の操作です。"),
                precedingBusduct)
            : UnitConversionDomainService.DetermineUnitType(
                previousJoiner,
                newestJoiner,
                precedingBusduct);

        // The unit is built from both joiners and the selected point with the type chosen above,
        // and is then tracked like created joiners.
        var unit = _unitRepository.Create(previousJoiner, newestJoiner, selectedPoint, unitType);

        // 作成した配線部品をリストに追加
        _createdConnectorComponents.Add(unit);

        return unit;
    }

    /// <summary>
    /// 既存の継手を検索する（経路特定機能）
    /// </summary>
    /// <param name="id">継手ID</param>
    /// <param name="selectedConnectorIndex">選択されたコネクタインデックス</param>
    /// <param name="wiringSystem">配線方式</param>
    /// <param name="material">材質</param>
    /// <param name="ratedCurrent">定格電流</param>
    /// <returns>見つかった継手、存在しない場合はnull</returns>
    public RoutingJoinerEntity? FindExistingJoiner(
        ElementIdValueObject id,
        int selectedConnectorIndex,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(wiringSystem);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(ratedCurrent);

        // There is no model check here. The repository's result, including null, is returned
        // unchanged, and a found joiner is not added to the tracking list.
        return _joinerRepository.FindById(id, selectedConnectorIndex, wiringSystem, material, ratedCurrent);
    }

    /// <summary>
    /// 継手を削除し、作成済みリストからも除外する
    /// </summary>
    public void DeleteJoiner(RoutingJoinerEntity joiner)
    {
        ArgumentNullException.ThrowIfNull(joiner);
        // The repository delete runs first, so if it throws, the tracking list is left as it was.
        _joinerRepository.Delete(joiner);
        // Entries are matched by Id through Equals, not by reference. A different instance with
        // the same Id, such as one returned by Rotate, is removed too, and RemoveAll drops every
        // matching entry.
        _createdConnectorComponents.RemoveAll(c => c.Id.Equals(joiner.Id));
    }

    /// <summary>
    /// ユニットを削除し、作成済みリストからも除外する
    /// </summary>
    public void DeleteUnit(RoutingUnitEntity unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // As with joiners, every tracked entry whose Id equals the unit's Id is removed after the
        // repository delete.
        _unitRepository.Delete(unit);
        _createdConnectorComponents.RemoveAll(c => c.Id.Equals(unit.Id));
    }

    /// <summary>
    /// 作成済み配線部品の一覧をリセットする
    /// </summary>
    public void Reset()
    {
        // Only the tracking list is cleared. No repository Delete is called, and _currentModel
        // keeps its value.
        _createdConnectorComponents.Clear();
    }

    /// <summary>
    /// 作成済み配線部品を指定件数まで戻す（キャンセル時のロールバック用）
    /// </summary>
    /// <param name="count">残す件数 (0以上)</param>
    public void RollbackCreatedComponentsToCount(int count)
    {
        // A negative count throws before the list is touched.
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count), "件数は0以上である必要があります。");

        // If count is at or above the current size, there is nothing to drop.
        if (_createdConnectorComponents.Count <= count)
            return;

        // The list is in creation order, so the newest entries are dropped. Example: with 5
        // tracked and a count of 3, RemoveRange(3, 2) removes the last two.
        _createdConnectorComponents.RemoveRange(count, _createdConnectorComponents.Count - count);
    }

    /// <summary>
    /// 型式が設定済みであることを検証する
    /// </summary>
    private void EnsureModelConfigured()
    {
        // Both the default None and Unknown count as not set.
        if (_currentModel == ComponentModel.None || _currentModel == ComponentModel.Unknown)
            throw new InvalidOperationException("型式が設定されていません。先にSetStructuralParametersを実行してください。");
    }
}
