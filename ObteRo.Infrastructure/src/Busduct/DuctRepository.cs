/*
 * Places, deletes, resizes and reads back busduct family instances in a Revit document and turns
 * them into routing entities. SetStructuralParameters must run before Create or CreateByTwoPoints,
 * because both read the stored model and parameters to pick the family symbol. Each create call
 * follows the same path: snap the end point onto one axis, place the instance at the midpoint with
 * Length1 set to the span, regenerate, rotate it so the secondary connector faces the run and the
 * connector X axis matches a source connector, then rebuild the entity from the re-read connectors
 * and append it to _entities. FindById and FindByConnector go the other way: they read an existing
 * instance's connectors and build either a DED entity (one end connector) or a busduct entity (two
 * or more). AdjustLength picks the DED or busduct resizing path by entity type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.Geometry;
using ObteRo.Infrastructure.Instance;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Domain.Geometry;

namespace ObteRo.Infrastructure.Busduct;

/// <summary>
/// バスダクトのCRUD操作を担当します。
/// </summary>
public class DuctRepository : IDuctRepository
{
    private readonly Autodesk.Revit.DB.Document _document;
    /// <summary>
    /// Used to classify placed instances; callers map ComponentShape.Unknown to Straight.
    /// </summary>
    private readonly IComponentShapeReader _shapeReader;
    /// <summary>
    /// Resolves the primary and secondary connectors of a placed element and maps connector
    /// entities back to live Revit connectors; it is consulted again after each Regenerate.
    /// </summary>
    private readonly ConnectorRepository _connectorRepository;

    // 構造パラメータ（UIから設定される）
    private ComponentModel _model;
    /// <summary>
    /// These stay null until SetStructuralParameters runs. The create paths pass them on with the !
    /// operator, and CreateRoutingBusductEntity throws InvalidOperationException if wiring,
    /// material or rated current is still null at that point.
    /// </summary>
    private WiringSystemValueObject? _wiringSystem;
    private MaterialValueObject? _material;
    private RatedCurrentValueObject? _ratedCurrent;
    private RatedVoltageValueObject? _ratedVoltage;

    // 配置したバスダクトのリスト
    private readonly List<IDuctEntity> _entities = new();

    /// <summary>
    /// デフォルトコンストラクタ。
    /// </summary>
    /// <param name="document">Revitドキュメント</param>
    public DuctRepository(Autodesk.Revit.DB.Document document, IComponentShapeReader shapeReader, ConnectorRepository connectorRepository)
    {
        // All three collaborators are required, so a null one fails here instead of at the first
        // Revit call.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(shapeReader);
        ArgumentNullException.ThrowIfNull(connectorRepository);
        _document = document;
        _shapeReader = shapeReader;
        _connectorRepository = connectorRepository;
    }

    /// <summary>
    /// バスダクトの構造パラメータを設定する。
    /// </summary>
    public void SetStructuralParameters(
        ComponentModel model,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage)
    {
        // These values feed every later Create and CreateByTwoPoints call. _ratedVoltage only
        // selects the family symbol; the entity's voltage is read back from the placed instance by
        // GetRatedVoltage.
        _model = model;
        _wiringSystem = wiringSystem;
        _material = material;
        _ratedCurrent = ratedCurrent;
        _ratedVoltage = ratedVoltage;
    }

    /// <summary>
    /// バスダクトを作成
    /// </summary>
    public RoutingBusductEntity? Create(
        ConnectorEntity newestSecondaryConnector,
        PositionValueObject end,
        string familySymbolKey)
    {
        ArgumentNullException.ThrowIfNull(newestSecondaryConnector);
        ArgumentNullException.ThrowIfNull(end);
        ArgumentNullException.ThrowIfNull(familySymbolKey);

        // The new run starts exactly at the previous busduct's secondary connector, so consecutive
        // segments chain end to end.
        var startXyz = newestSecondaryConnector.Origin.ToXYZ();

        // 軸スナップ処理
        var endXyz = SnapEndpointToNearestAxis(
            startXyz,
            end.ToXYZ(),
            newestSecondaryConnector.Direction.ToXYZ()
        );

        // The distance is measured after snapping. Example: start (0,0,0) with connector direction
        // (1,0,0) and end (0,5,0) snaps to (0,0,0), giving distance 0, so null is returned and
        // nothing is created in the document.
        var distance = startXyz.DistanceTo(endXyz);
        if (distance <= GeometryHelper.LengthTolerance)
            return null;

        // 形状キーから ComponentShape を解析
        var shape = ParseFamilySymbolKeyToShape(familySymbolKey);

        // FamilySymbol
        var symbol = FamilySymbolLoader.GetFamilySymbol(
                _document,
                _model,
                ComponentType.BusductSst,
                shape,
                _wiringSystem!,
                _material!,
                _ratedCurrent!,
                _ratedVoltage!)
            ?? throw new InvalidOperationException(
                $"FamilySymbolが見つかりません: model={_model}, shape={shape}");

        // スナップ済みの終点をもとにdirectionと長さを計算
        var direction = (endXyz - startXyz).Normalize();
        // The instance is inserted by its midpoint. Example: start (0,0,0) and end (10,0,0) give
        // location (5,0,0), and with Length1 = 10 the ends land near start and end before rotation
        // and alignment.
        var locationPoint = (startXyz + endXyz) / 2.0;

        // 始点と終点の中点に配置
        var familyInstance = CreateFamilyInstance(
            locationPoint,
            symbol,
            distance);

        // Regenerating here makes the new Length1 and placement visible to the connector reads
        // inside RotateFamilyInstance.
        _document.Regenerate();

        // バスダクトの向きを調整　新しく作成したバスダクトのコネクタ 回転ベースとなる座標軸はプライマリコネクタの座標軸を回転
        RotateFamilyInstance(familyInstance, direction, locationPoint, newestSecondaryConnector);

        // サービススペースを変更
        var serviceSpaceParam = familyInstance.LookupParameter("サービススペース");
        // The parameter is only written if it exists and is writable; otherwise the family's value
        // stays unchanged and no error is raised.
        if(serviceSpaceParam != null && !serviceSpaceParam.IsReadOnly)
        {
            serviceSpaceParam.Set(0);
        }

        // This regenerate applies the rotations and the parameter change, so
        // AlignPrimaryConnectorToStart reads final connector origins.
        _document.Regenerate();

        // プライマリコネクタを始点に合わせる（長さ調整後なのでConnector取得失敗リスクを回避）
        AlignPrimaryConnectorToStart(familyInstance, startXyz);

        // The entity is built from connectors re-read after every move, so its origins and
        // millimetre length match the document; it is then recorded in _entities.
        var elementIdValue = familyInstance.Id.ToElementIdValueObject();

        var result = CreateUpdatedRoutingBusductEntity(familyInstance, elementIdValue, _wiringSystem!, _material!, _ratedCurrent!);

        _entities.Add(result);
        return result;
    }

    /// <summary>
    /// バスダクトのプライマリコネクタを始点に合わせる（位置をずらす）
    /// 配置直後・長さ調整後に呼び出して使用
    /// </summary>
    private void AlignPrimaryConnectorToStart(FamilyInstance familyInstance, XYZ startXyz)
    {
        // Translates the whole element so the primary connector origin equals startXyz. Example:
        // primary at (0.2,0,0) and start (0,0,0) give a move of (-0.2,0,0). Nothing happens if the
        // connectors cannot be read or the offset is within tolerance.
        var busductId = familyInstance.Id.ToElementIdValueObject();
        var result = _connectorRepository.GetPrimaryAndSecondaryConnectors(busductId);
        if (result == null) return;

        var (primaryEntity, _) = result.Value;
        var primaryOrigin = primaryEntity.Origin.ToXYZ();

        var translation = startXyz - primaryOrigin;
        if (translation.GetLength() <= GeometryHelper.LengthTolerance) return;

        ElementTransformUtils.MoveElement(_document, familyInstance.Id, translation);
        _document.Regenerate();
    }

    /// <summary>
    /// 始点・終点の2点を指定してバスダクトを配置
    /// </summary>
    public RoutingBusductEntity? CreateByTwoPoints(
        PositionValueObject start,
        PositionValueObject end,
        string familySymbolKey,
        ConnectorEntity rotationSourceConnector)
    {
        // Unlike Create, this path takes an explicit start, does not touch the service space
        // parameter, skips the 180° flip check and does not move the primary connector onto the
        // start. The rotation source connector supplies both the preferred snap axis and the
        // target X axis.
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(end);
        ArgumentNullException.ThrowIfNull(familySymbolKey);
        ArgumentNullException.ThrowIfNull(rotationSourceConnector);

        var startXyz = start.ToXYZ();

        // 軸スナップ処理
        var endXyz = SnapEndpointToNearestAxis(
            startXyz,
            end.ToXYZ(),
            rotationSourceConnector.Direction.ToXYZ()
        );

        var distance = startXyz.DistanceTo(endXyz);
        if (distance <= GeometryHelper.LengthTolerance)
            return null;

        // 形状キーから ComponentShape を解析
        var shape = ParseFamilySymbolKeyToShape(familySymbolKey);

        // FamilySymbol
        var symbol = FamilySymbolLoader.GetFamilySymbol(
                _document,
                _model,
                ComponentType.BusductSst,
                shape,
                _wiringSystem!,
                _material!,
                _ratedCurrent!,
                _ratedVoltage!)
            ?? throw new InvalidOperationException(
                $"FamilySymbolが見つかりません: model={_model}, shape={shape}");

        // スナップ済みの終点をもとにdirectionと長さを計算
        var direction = (endXyz - startXyz).Normalize();
        var locationPoint = (startXyz + endXyz) / 2.0;

        // 始点と終点の中点に配置
        var familyInstance = CreateFamilyInstance(
            locationPoint,
            symbol,
            distance);

        _document.Regenerate();

        // ⭐ コネクタの現在位置と座標系を取得してから回転処理（先に方向を合わせる）
        var elementId = familyInstance.Id.ToElementIdValueObject();
        // If the connectors cannot be read, rotation is skipped. CreateUpdatedRoutingBusductEntity
        // then reads them again and throws if they are still missing. RotateToAlignConnectorBasisZ
        // looks up the live Revit connector by owner and index, so the pre-rotation primary entity
        // only supplies those keys.
        var connectors = _connectorRepository.GetPrimaryAndSecondaryConnectors(elementId);
        if (connectors.HasValue)
        {
            // バスダクトの座標軸方向を自動で合わせる
            RotateToTargetDirection(familyInstance, direction, locationPoint, connectors.Value);

            // ⭐ 回転後にRegenerateしてコネクタ位置を更新
            _document.Regenerate();

            // ベース機器のコネクタ方向を基準に回転
            RotateToAlignConnectorBasisZ(familyInstance, rotationSourceConnector, connectors.Value.primary);
        }

        // This regenerate commits the final rotation before the entity reads connector origins.
        _document.Regenerate();

        var elementIdValue = familyInstance.Id.ToElementIdValueObject();
        var result = CreateUpdatedRoutingBusductEntity(familyInstance, elementIdValue, _wiringSystem!, _material!, _ratedCurrent!);

        _entities.Add(result);
        return result;
    }

    /// <summary>
    /// バスダクトを削除
    /// </summary>
    public void Delete(IDuctEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var revitId = entity.Id.ToElementId();
        var element = _document.GetElement(revitId);

        // The document element is deleted only if it still exists and is valid. The list removal
        // below runs either way, so an entity whose element is already gone is still cleared from
        // _entities.
        if (element is not null && element.IsValidObject)
        {
            _document.Delete(revitId);
        }

        // リストから削除
        _entities.RemoveAll(e => e.Id.Equals(entity.Id));
    }

    /// <summary>
    /// Changes a placed duct to reach newEndPosition. It throws if the element is not a
    /// FamilyInstance or the entity is neither a DED nor a busduct entity.
    /// </summary>
    public void AdjustLength(IDuctEntity entity, PositionValueObject newEndPosition)
    {
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentNullException.ThrowIfNull(newEndPosition);

        var revitId = entity.Id.ToElementId();

        if (_document.GetElement(revitId) is not FamilyInstance familyInstance)
            throw new InvalidOperationException("バスダクトが見つかりません。");

        // The DED type is tested before the busduct type, so an entity matching both would take
        // the DED path.
        if (entity is RoutingDedEntity dedEntity)
        {
            AdjustDedPosition(familyInstance, dedEntity, newEndPosition);
            return;
        }

        if (entity is RoutingBusductEntity busductEntity)
        {
            AdjustBusductLength(familyInstance, busductEntity, newEndPosition);
            return;
        }

        throw new InvalidOperationException("未対応のバスダクトタイプです: " + entity.GetType().Name);
    }

    /// <summary>
    /// バスダクトの長さを調整
    /// </summary>
    private void AdjustBusductLength(
        FamilyInstance familyInstance,
        RoutingBusductEntity busductEntity,
        PositionValueObject newEndPosition)
    {
        // The primary end stays fixed at its recorded origin, and the new length is the straight
        // distance to the new end, not projected onto the duct axis. Example: start (0,0,0) and
        // new end (3,4,0) set Length1 to 5.
        var oldStart = busductEntity.PrimaryConnector.Origin.ToXYZ();
        var newEnd = newEndPosition.ToXYZ();

        var newLength = oldStart.DistanceTo(newEnd);

        var lengthParam = RevitParameterReader.GetInstanceParameter(familyInstance, "Length1");
        // A missing or read-only Length1 leaves both the element and the entity untouched.
        if (lengthParam is null || lengthParam.IsReadOnly)
            return;

        lengthParam.Set(newLength);

        // 長さ調整後、プライマリコネクタを始点に合わせる（先に位置を確定）
        _document.Regenerate();

        // プライマリコネクタを始点に合わせて前後移動
        var primaryConnector = _connectorRepository
            .GetRevitConnectorFromEntity(busductEntity.PrimaryConnector);

        // Changing Length1 can shift the primary connector, so the element is translated by
        // oldStart minus its current origin to pin that end back. Example: primary now at (1,0,0)
        // and oldStart (0,0,0) give a move of (-1,0,0). If the connector is not found, no move is
        // made.
        if (primaryConnector != null)
        {
            var primaryMoveVector = oldStart - primaryConnector.Origin;
            if (primaryMoveVector.GetLength() > GeometryHelper.LengthTolerance)
            {
                ElementTransformUtils.MoveElement(
                    _document,
                    familyInstance.Id,
                    primaryMoveVector);
                _document.Regenerate();
            }
        }

        // Revit側の変更を再取得してEntityに反映
        var primaryAfter = _connectorRepository.GetRevitConnectorFromEntity(busductEntity.PrimaryConnector);
        // Both connectors are re-read after the move and their origins written into the entity. A
        // connector that cannot be found keeps its previous origin.
        var secondaryAfter = _connectorRepository.GetRevitConnectorFromEntity(busductEntity.SecondaryConnector);

        if (primaryAfter != null)
        {
            busductEntity.PrimaryConnector.UpdateOrigin(primaryAfter.Origin.ToPositionValueObject());
        }
        if (secondaryAfter != null)
        {
            busductEntity.SecondaryConnector.UpdateOrigin(secondaryAfter.Origin.ToPositionValueObject());
        }
    }

    /// <summary>
    /// DEDの位置（セカンダリコネクタ、終点）を調整
    /// </summary>
    private void AdjustDedPosition(
        FamilyInstance familyInstance,
        RoutingDedEntity dedEntity,
        PositionValueObject newEndPosition)
    {
        // The DED is moved rigidly by the vector from its current secondary origin to the new end,
        // and Length1 is then reduced by that vector's magnitude. Example: secondary at (10,0,0)
        // and new end (8,0,0) move it by (-2,0,0) and take 2 off Length1.
        var currentSecondaryOrigin = dedEntity.SecondaryConnector.Origin.ToXYZ();
        var newEndPosition_XYZ = newEndPosition.ToXYZ();

        var moveVector = newEndPosition_XYZ - currentSecondaryOrigin;
        var lengthDelta = moveVector.GetLength();
        // A move shorter than the tolerance returns before any document or entity change.
        if (lengthDelta < GeometryHelper.LengthTolerance)
            return;

        // 位置を移動
        ElementTransformUtils.MoveElement(
            _document,
            familyInstance.Id,
            moveVector);

        // Length1を移動量だけ短くする
        var lengthParam = RevitParameterReader.GetInstanceParameter(familyInstance, "Length1");
        // Without Length1 the element is still moved and the entity's secondary origin still
        // updated.
        if (lengthParam != null)
        {
            var currentLength = lengthParam.AsDouble();
            lengthParam.Set(currentLength - lengthDelta);
        }

        // DEDのセカンダリコネクタ位置を更新
        dedEntity.UpdateSecondaryConnectorOrigin(newEndPosition);
    }

    /// <summary>
    /// ElementIdでバスダクトを取得
    /// </summary>
    public IDuctEntity? FindById(
        ElementIdValueObject id,
        int selectedConnectorIndex,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent)
    {
        ArgumentNullException.ThrowIfNull(id);

        var revitId = id.ToElementId();
        var element = _document.GetElement(revitId);

        if (element is not FamilyInstance familyInstance)
            return null;

        // Instances without an MEP model or connector manager cannot be routing ducts, so null is
        // returned.
        var connectorManager = familyInstance.MEPModel?.ConnectorManager;
        if (connectorManager is null)
            return null;

        var connectors = new List<Autodesk.Revit.DB.Connector>();
        connectors.AddRange(connectorManager.Connectors.Cast<Autodesk.Revit.DB.Connector>());

        // Plug-in box connectors are excluded, so the count below reflects only the end
        // connectors.
        var revitConnectors = connectors
            .Where(c => !new ConnectorDescriptionValueObject(c.Description).IsPluginBox())
            .ToList();

        if (revitConnectors.Count == 0)
            return null;

        // selectedConnectorIndex is compared with the Revit connector Id, not with a position in
        // the list.
        var selectedConnector = revitConnectors
            .FirstOrDefault(c => c.Id == selectedConnectorIndex);

        if (selectedConnector == null)
            return null;

        // The connector's BasisZ becomes the entity direction and its BasisX the second axis used
        // later for roll alignment.
        var selectedEntity = new ConnectorEntity(
            id,
            selectedConnector.Id,
            selectedConnector.Origin.ToPositionValueObject(),
            selectedConnector.CoordinateSystem.BasisZ.ToDirectionValueObject(),
            selectedConnector.CoordinateSystem.BasisX.ToDirectionValueObject());

        var shape = _shapeReader.GetComponentShape(id);
        if (shape == ComponentShape.Unknown)
            shape = ComponentShape.Straight;

        // ------------------------------------------------
        // ★DED 判定
        // ------------------------------------------------
        if (revitConnectors.Count == 1)
        {
            // Exactly one end connector means a DED. Model, type name and rated voltage come from
            // the instance, while wiring system, material and rated current come from the caller.
            var m = ComponentModelReader.GetComponentModelFromFamilyInstance(familyInstance);
            var t = familyInstance.Symbol.Name;
            var rv = GetRatedVoltage(familyInstance);

            return new RoutingDedEntity(
                id,
                selectedEntity,
                m,
                shape,
                t,
                wiringSystem,
                material,
                ratedCurrent,
                rv);
        }

        // ------------------------------------------------
        // ★通常バスダクト
        // ------------------------------------------------
        var otherConnector = revitConnectors
            .FirstOrDefault(c => c.Id != selectedConnectorIndex);

        // Only the first non-selected connector is used, even when more exist. The selected
        // connector becomes the secondary and the other the primary, so the caller's pick marks
        // the far end.
        if (otherConnector == null)
            return null;

        var otherEntity = new ConnectorEntity(
            id,
            otherConnector.Id,
            otherConnector.Origin.ToPositionValueObject(),
            otherConnector.CoordinateSystem.BasisZ.ToDirectionValueObject(),
            otherConnector.CoordinateSystem.BasisX.ToDirectionValueObject());

        var model = ComponentModelReader.GetComponentModelFromFamilyInstance(familyInstance);
        var typeName = familyInstance.Symbol.Name;

        // Connector origins are in Revit's internal feet. The span is multiplied by
        // UnitConstants.MmPerFt, so a 10 ft span becomes 10 × MmPerFt millimetres.
        var length = otherEntity.Origin.DistanceTo(selectedEntity.Origin) * UnitConstants.MmPerFt;
        var ratedVoltage = GetRatedVoltage(familyInstance);

        return CreateRoutingBusductEntity(
            familyInstance,
            id,
            otherEntity,
            selectedEntity,
            model,
            shape,
            typeName,
            wiringSystem,
            material,
            ratedCurrent,
            length,
            ratedVoltage);
    }

    /// <summary>
    /// Reads wiring system, material and rated current from the owning instance and delegates to
    /// FindById with the connector's Index. The given connector therefore becomes the secondary, or
    /// the DED's only connector. Null is returned if the owner is not a FamilyInstance or any of
    /// those properties is missing.
    /// </summary>
    public IDuctEntity? FindByConnector(ConnectorEntity connector)
    {
        ArgumentNullException.ThrowIfNull(connector);

        var id = connector.OwnerId.ToElementId();
        var element = _document.GetElement(id);

        if (element is not FamilyInstance familyInstance)
            return null;

        var wiringSystem = WiringSystemReader.GetWiringSystemFromFamilyInstance(familyInstance);
        var material = BusductMaterialReader.GetMaterialFromFamilyInstance(familyInstance);
        var ratedCurrent = RatedCurrentReader.GetRatedCurrentFromFamilyInstance(familyInstance);

        if (wiringSystem == null || material == null || ratedCurrent == null)
            return null;

        return FindById(
            connector.OwnerId,
            connector.Index,
            wiringSystem,
            material,
            ratedCurrent);
    }

    /// <summary>
    /// ファミリインスタンスから最新情報で RoutingBusductEntity を生成
    /// </summary>
    private RoutingBusductEntity CreateUpdatedRoutingBusductEntity(
        FamilyInstance familyInstance,
        ElementIdValueObject entityId,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent)
    {
        // Missing connectors throw here, so a create call never returns an entity without both
        // ends.
        var connectors = _connectorRepository.GetPrimaryAndSecondaryConnectors(entityId);
        if (connectors is null)
            throw new InvalidOperationException("コネクタが見つかりません。");

        var model = ComponentModelReader.GetComponentModelFromFamilyInstance(familyInstance);
        var type = familyInstance.Symbol.Name;
        var shape = _shapeReader.GetComponentShape(entityId);
        if (shape == ComponentShape.Unknown)
            shape = ComponentShape.Straight;
        // Length is the primary-to-secondary distance converted from feet to millimetres, the same
        // rule FindById uses.
        var length = connectors.Value.primary.Origin.DistanceTo(connectors.Value.secondary.Origin) * UnitConstants.MmPerFt;
        var ratedVoltage = GetRatedVoltage(familyInstance);

        return CreateRoutingBusductEntity(
            familyInstance,
            entityId,
            connectors.Value.primary,
            connectors.Value.secondary,
            model,
            shape,
            type,
            wiringSystem,
            material,
            ratedCurrent,
            length,
            ratedVoltage);
    }

    /// <summary>
    /// RoutingBusductEntity 型を会社型式で自動判定して生成
    /// </summary>
    private static RoutingBusductEntity CreateRoutingBusductEntity(
        FamilyInstance familyInstance,
        ElementIdValueObject id,
        ConnectorEntity primaryConnector,
        ConnectorEntity secondaryConnector,
        ComponentModel model,
        ComponentShape shape,
        string typeName,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        double lengthMm,
        RatedVoltageValueObject ratedVoltage)
    {
        // This check is where a create call fails if SetStructuralParameters was never called.
        if (wiringSystem is null || material is null || ratedCurrent is null)
            throw new InvalidOperationException("配線方式・材質・定格電流のいずれかが設定されていません。");

        // SHV models need width and height from the type. They throw if either is missing,
        // instead of producing a partial entity.
        if (model == ComponentModel.SHV)
        {
            var widthMm = ResolveRequiredWidthMm(familyInstance);
            var heightMm = ResolveRequiredHeightMm(familyInstance);

            return new ShvRoutingBusductEntity(
                id,
                primaryConnector,
                secondaryConnector,
                shape,
                typeName,
                wiringSystem,
                material,
                ratedCurrent,
                lengthMm,
                widthMm,
                heightMm,
                ratedVoltage);
        }

        // Every model other than SHV falls through to this entity type.
        return new EbdSstRoutingBusductEntity(
            id,
            primaryConnector,
            secondaryConnector,
            model,
            shape,
            typeName,
            wiringSystem,
            material,
            ratedCurrent,
            lengthMm,
            ratedVoltage);
    }

    /// <summary>
    /// 定格電圧をファミリーインスタンスから取得
    /// </summary>
    private static RatedVoltageValueObject GetRatedVoltage(
        FamilyInstance familyInstance)
    {
        // A missing voltage throws instead of returning null, so both find and create paths fail
        // on instances that lack it.
        return RatedVoltageReader.GetRatedVoltageFromFamilyInstance(familyInstance)
            ?? throw new InvalidOperationException("定格電圧パラメータが取得できません。");
    }

    /// <summary>
    /// Returns the type's width in millimetres from BusductDimensionReader and throws when it is
    /// absent.
    /// </summary>
    private static double ResolveRequiredWidthMm(FamilyInstance familyInstance)
    {
        var width = BusductDimensionReader.GetWidthMm(familyInstance);
        if (width.HasValue)
            return width.Value;

        throw new InvalidOperationException("バスダクトのタイプパラメータ「幅」が取得できません。");
    }

    /// <summary>
    /// Returns the type's height in millimetres and throws when it is absent.
    /// </summary>
    private static double ResolveRequiredHeightMm(FamilyInstance familyInstance)
    {
        var height = BusductDimensionReader.GetHeightMm(familyInstance);
        if (height.HasValue)
            return height.Value;

        throw new InvalidOperationException("バスダクトのタイプパラメータ「高さ」が取得できません。");
    }

    /// <summary>
    /// FamilyInstance を生成
    /// </summary>
    private FamilyInstance CreateFamilyInstance(
        XYZ locationPoint,
        FamilySymbol familySymbol,
        double length)
    {
        // The instance is placed non-structurally at the midpoint in the family's default
        // orientation; the rotation steps later correct its direction.
        var familyInstance = _document.Create.NewFamilyInstance(
            locationPoint,
            familySymbol,
            StructuralType.NonStructural);

        // If the family has no Length1 parameter, the default length is kept and callers continue
        // with it.
        var lengthParam = RevitParameterReader.GetInstanceParameter(familyInstance, "Length1");
        if (lengthParam is null)
            return familyInstance;

        lengthParam.Set(length);
        return familyInstance;
    }

    /// <summary>
    /// FamilyInstance の向きを調整
    /// </summary>
    private void RotateFamilyInstance(
        FamilyInstance familyInstance,
        XYZ targetDirection,
        XYZ locationPoint,
        ConnectorEntity newestSecondaryConnector)
    {
        // コネクタの現在位置と座標系を取得
        var elementId = familyInstance.Id.ToElementIdValueObject();
        // If connectors cannot be read, the instance is left unrotated.
        var connectors = _connectorRepository.GetPrimaryAndSecondaryConnectors(elementId);
        if (connectors == null)
            return;

        // バスダクトの座標軸方向を自動で合わせる
        RotateToTargetDirection(familyInstance, targetDirection, locationPoint, connectors.Value);

        // This regenerate lets the re-read below see the rotated directions.
        _document.Regenerate();

        // セカンダリコネクタの方向をチェックして逆向きなら180度回転
        var rotatedConnectors = _connectorRepository.GetPrimaryAndSecondaryConnectors(elementId);

        // As a safeguard, if the rotated secondary still points against the target (negative dot
        // product), the instance is spun 180° about an axis through locationPoint perpendicular to
        // the target.
        if (rotatedConnectors != null && rotatedConnectors.Value.secondary.Direction.ToXYZ().DotProduct(targetDirection) < 0)
        {

            // 回転軸を計算（targetDirectionと垂直な軸を作る）
            // 1. targetDirectionと外積が取れるように、任意のベクトルを選ぶ
            var arbitraryVector = targetDirection.CrossProduct(XYZ.BasisZ);
            // Crossing with Z gives a horizontal perpendicular; this is zero only for vertical
            // targets. Example: target (0,0,1) × BasisY gives (-1,0,0).
            if (arbitraryVector.IsZeroLength())
            {
                arbitraryVector = targetDirection.CrossProduct(XYZ.BasisY);
            }
            arbitraryVector = arbitraryVector.Normalize();

            // 2. locationPointを通り、arbitraryVector方向の軸を作成
            var axis = Line.CreateBound(locationPoint, locationPoint + arbitraryVector);

            // 3. 180度回転
            familyInstance.Location.Rotate(axis, Math.PI);
            _document.Regenerate();
        }

        // 新しく作成したバスダクトのコネクタ 回転ベースとなる座標軸はプライマリコネクタの座標軸
        RotateToAlignConnectorBasisZ(familyInstance, newestSecondaryConnector, connectors.Value.primary);
    }

    /// <summary>
    /// ターゲット方向に基づいてバスダクトを回転させる
    /// </summary>
    private void RotateToTargetDirection(
        FamilyInstance familyInstance,
        XYZ targetDirection,
        XYZ locationPoint,
        (ConnectorEntity PrimaryConnectorEntity, ConnectorEntity SecondaryConnectorEntity) connectors)
    {
        // セカンダリコネクタの方向が目標方向に向いていない場合に回転
        var secondaryDirection = connectors.SecondaryConnectorEntity.Direction.ToXYZ();
        // AngleTo is unsigned (0 to π). Taking the axis as secondary × target makes a positive
        // rotation turn the secondary toward the target. Example: secondary (1,0,0) and target
        // (0,1,0) give angle π/2 about (0,0,1).
        var angle = secondaryDirection.AngleTo(targetDirection);

        if (!GeometryHelper.IsAlmostEqualTo(angle, 0))
        {
            // 回転軸を計算（外積、または任意の垂直軸）
            var rotationAxis = secondaryDirection.CrossProduct(targetDirection);
            XYZ normalizedAxis;

            // A zero cross product with a non-zero angle means the directions are opposite, so any
            // perpendicular axis gives a valid π turn. Z is used unless the secondary is vertical,
            // in which case Y is used.
            if (rotationAxis.IsZeroLength())
            {
                // 平行な場合、任意の垂直軸を生成
                normalizedAxis = XYZ.BasisZ;
                if (secondaryDirection.IsAlmostEqualTo(XYZ.BasisZ) || secondaryDirection.IsAlmostEqualTo(-XYZ.BasisZ))
                {
                    normalizedAxis = XYZ.BasisY;
                }
            }
            else
            {
                normalizedAxis = rotationAxis.Normalize();
            }

            // 回転軸を作成して回転
            var axis = Line.CreateBound(locationPoint, locationPoint + normalizedAxis);

            familyInstance.Location.Rotate(axis, angle);
        }
    }

    /// <summary>
    /// 新しく作成したバスダクトのコネクタ回転ベースとなる座標軸を、ベースとなるバスダクトのコネクタベースに合わせて回転
    /// </summary>
    /// <param name="familyInstance">回転対象のバスダクト</param>
    /// <param name="rotationSourceConnector">ベースとなるコネクタ</param>
    /// <param name="primaryConnectorEntity">回転対象のコネクタ</param>
    private void RotateToAlignConnectorBasisZ(
        FamilyInstance familyInstance,
        ConnectorEntity rotationSourceConnector,
        ConnectorEntity primaryConnectorEntity)
    {
        // Both connectors are looked up live in the document; if either is missing, no roll is
        // applied.
        var primaryConnector = GetRevitConnector(primaryConnectorEntity);
        var sourceConnector = GetRevitConnector(rotationSourceConnector);
        if (primaryConnector == null || sourceConnector == null) return;

        var primaryCoordInfo = primaryConnector.CoordinateSystem;
        var sourceCoordInfo = sourceConnector.CoordinateSystem;

        // 回転軸は回転対象コネクタのBasisZ
        var axis = primaryCoordInfo.BasisZ.Normalize();

        // 各座標系のBasisXを、回転軸に垂直な平面に射影して角度を計算
        var signedAngle = CalculateSignedAngleAroundAxis(
            primaryCoordInfo.BasisX,
            sourceCoordInfo.BasisX,
            axis);

        // Angles under 1e-6 radians are treated as already aligned.
        if (Math.Abs(signedAngle) < 1e-6) return;   // 角度ゼロなら何もしない

        // The axis passes through the primary connector origin along its BasisZ, so the rotation
        // only rolls the duct about that connector. The connector's position and facing direction
        // are unchanged.
        var rotationAxis = Line.CreateBound(
            primaryConnector.Origin,
            primaryConnector.Origin + axis);

        familyInstance.Location.Rotate(rotationAxis, signedAngle);
    }

    /// <summary>
    /// ConnectorEntity から対応する Revit Connector オブジェクトを取得
    /// </summary>
    private Autodesk.Revit.DB.Connector? GetRevitConnector(ConnectorEntity connectorEntity)
    {
        // Returns null if the owner is not a FamilyInstance. The entity's Index is matched against
        // the Revit connector Id.
        var elementId = connectorEntity.OwnerId.ToElementId();
        var familyInstance = _document.GetElement(elementId) as FamilyInstance;

        if (familyInstance is null)
            return null;

        return familyInstance.MEPModel.ConnectorManager.Connectors
            .Cast<Autodesk.Revit.DB.Connector>()
            .FirstOrDefault(c => c.Id == connectorEntity.Index);
    }

    /// <summary>
    /// 指定軸を正として from → to の回転角度を計算（ラジアン単位、-π〜π）
    /// </summary>
    private static double CalculateSignedAngleAroundAxis(
        XYZ fromVector,
        XYZ toVector,
        XYZ axis)
    {
        // --- 回転角の基準ベクトルを軸に垂直な平面へ射影する ---
        // fromVector / toVector のそれぞれの軸方向成分を除いた射影
        var fromProj = fromVector - axis.Multiply(fromVector.DotProduct(axis));
        // Removing each vector's component along the axis leaves only the parts that rotate about
        // it.
        var toProj = toVector - axis.Multiply(toVector.DotProduct(axis));

        // 射影がゼロベクトルになれば角度計算不能なので 0 を返す
        if (fromProj.GetLength() <= 1e-6 || toProj.GetLength() <= 1e-6)
            return 0;

        // Near-zero projections (vectors almost parallel to the axis) return 0 above, so no
        // rotation is attempted.
        var fromUnit = fromProj.Normalize();
        var toUnit = toProj.Normalize();

        // --- 向きを考慮した回転角度の算出 ---
        // fromUnit と toUnit の外積の軸方向成分（sin 成分）と内積（cos 成分）から
        // atan2 を使い -π〜π の角度を返す
        var sinPart = axis.DotProduct(fromUnit.CrossProduct(toUnit));
        var cosPart = fromUnit.DotProduct(toUnit);

        // Atan2 keeps the sign. Example: from (1,0,0), to (0,1,0), axis (0,0,1) give sin 1 and cos
        // 0, so +π/2; with axis (0,0,-1) the result is −π/2.
        return Math.Atan2(sinPart, cosPart);
    }

    private static ComponentShape ParseFamilySymbolKeyToShape(string familySymbolKey)
    {
        // Matching is case-insensitive, so "hd" also maps to Straight. Any other key throws
        // ArgumentException before a family instance is created.
        return familySymbolKey.ToUpperInvariant() switch
        {
            "HD" => ComponentShape.Straight,
            "TF" => ComponentShape.Tee,
            _ => throw new ArgumentException($"不明な形状キー: {familySymbolKey}", nameof(familySymbolKey)),
        };
    }
    /// <summary>
    /// 終点を座標軸（X/Y/Z）に射影してスナップさせる
    /// </summary>
    private static XYZ SnapEndpointToNearestAxis(XYZ start, XYZ end, XYZ? preferredAxisDirection = null)
    {
        // With a preferred direction, only the end coordinate along that direction's dominant
        // component is kept. Ties favour X, then Y. Example: preferred (0.7,0.7,0) picks X and
        // returns (end.X, start.Y, start.Z).
        if (preferredAxisDirection is not null)
        {
            var ax = Math.Abs(preferredAxisDirection.X);
            var ay = Math.Abs(preferredAxisDirection.Y);
            var az = Math.Abs(preferredAxisDirection.Z);
            if (ax >= ay && ax >= az) return new XYZ(end.X, start.Y, start.Z);
            if (ay >= az) return new XYZ(start.X, end.Y, start.Z);
            return new XYZ(start.X, start.Y, end.Z);
        }

        // Without a preferred direction, the dominant component of the start-to-end delta decides.
        // Example: delta (3,-5,1) keeps only end.Y.
        var delta = end - start;
        var absX = Math.Abs(delta.X);
        var absY = Math.Abs(delta.Y);
        var absZ = Math.Abs(delta.Z);

        if (absX >= absY && absX >= absZ)
            return new XYZ(end.X, start.Y, start.Z);
        if (absY >= absZ)
            return new XYZ(start.X, end.Y, start.Z);
        return new XYZ(start.X, start.Y, end.Z);
    }

}
