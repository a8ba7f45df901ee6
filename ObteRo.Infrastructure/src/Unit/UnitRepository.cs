/*
 * Creates, finds, extends and deletes branch-unit family instances in a Revit document and maps
 * each one to a domain unit entity (SHV or EBD/SST). Create sends VZ/HZ/VSU/HSU types down one
 * placement path and the HL/VL family of types down another. Both paths load a family symbol from
 * the values stored by SetStructuralParameters, place an instance with Length2 as the extrusion
 * length, set and clamp the SHV arm lengths, rotate through UnitRotationService, move the
 * reference connector onto the previous joiner, and then build the entity. Entities that are
 * created or extended are kept in an in-memory list, and FindByConnector checks that list before
 * it reads the document. Lengths are in feet inside Revit and in millimetres in the domain, and
 * every conversion goes through 304.8.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ObteRo.Domain.Unit;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.Geometry;
using ObteRo.Infrastructure.Instance;
using ObteRo.Infrastructure.StructuralComponent;

using System.Linq;
using ConnectorEntity = ObteRo.Domain.Connector.ConnectorEntity;

namespace ObteRo.Infrastructure.Unit;

/// <summary>
/// 分岐ユニットのリポジトリ実装（Revit APIを使用）。
/// </summary>
public class UnitRepository : IShvUnitRepository, IUnitRepository
{
    /// <summary>
    /// Revit stores lengths in feet, and one foot is exactly 304.8 mm. Millimetre values are
    /// divided by this and foot values are multiplied by it; for example, 100 mm becomes about
    /// 0.328 ft.
    /// </summary>
    private const double MillimetresPerFoot = 304.8;

    private readonly Document _document;
    private readonly IComponentShapeReader _shapeReader;
    /// <summary>
    /// Used to resolve the primary and secondary connectors of an instance. The same instance is
    /// handed to the rotation service, so both read connectors the same way.
    /// </summary>
    private readonly ConnectorRepository _connectorRepository;
    /// <summary>
    /// Built in the constructor from the same document and connector repository, so rotations act
    /// on the same instances this class creates.
    /// </summary>
    private readonly UnitRotationService _rotationService;
    /// <summary>
    /// Holds the entities this repository created or extended. Delete and ExtendArm remove entries
    /// by Id, and FindByConnector reads them first; FindById neither reads nor fills this list.
    /// </summary>
    private readonly List<RoutingUnitEntity> _entities = new();
    
    // 保存された構造パラメータ（後でFamilySymbolを取得する際に使用）
    private ComponentModel _model;
    /// <summary>
    /// These stay null until SetStructuralParameters runs. GetConfiguredStructuralParameters throws
    /// for the first three, while _ratedVoltage is only passed to the symbol lookup, because
    /// entities read their rated voltage from the instance itself.
    /// </summary>
    private WiringSystemValueObject? _wiringSystem;
    private MaterialValueObject? _material;
    private RatedCurrentValueObject? _ratedCurrent;
    private RatedVoltageValueObject? _ratedVoltage;

    public UnitRepository(Document document, IComponentShapeReader shapeReader, ConnectorRepository connectorRepository)
    {
        // Null arguments throw before any field is assigned, so a constructed repository always
        // has a document, a shape reader and a connector repository.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(shapeReader);
        ArgumentNullException.ThrowIfNull(connectorRepository);
        _document = document;
        _shapeReader = shapeReader;
        _connectorRepository = connectorRepository;
        // The rotation service is created here rather than injected, so it always works on the
        // same document and connector repository as this class.
        _rotationService = new UnitRotationService(document, connectorRepository);
    }

    /// <summary>
    /// 選択したツールから構造パラメータを設定します。
    /// </summary>
    /// <param name="model">口金モデル（ツールから選択された値）。</param>
    /// <param name="wiringSystem">配線方式（ツールから選択された値）。</param>
    /// <param name="material">材質（ツールから選択された値）。</param>
    /// <param name="ratedCurrent">定格電流（ツールから選択された値）。</param>
    /// <param name="ratedVoltage">定格電圧（ツールから選択された値）。</param>
    public void SetStructuralParameters(
        ComponentModel model,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage)
    {
        // Each call overwrites all five values, and they apply to every later Create until set
        // again. _model decides the SHV versus EBD/SST branches in both creation paths and in
        // arm-length correction.
        _model = model;
        _wiringSystem = wiringSystem;
        _material = material;
        _ratedCurrent = ratedCurrent;
        _ratedVoltage = ratedVoltage;
    }

    /// <summary>
    /// Chooses a creation path by unit type. Both paths need SetStructuralParameters to have been
    /// called first, both edit the document, and both add the resulting entity to _entities.
    /// </summary>
    public RoutingUnitEntity Create(
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner,
        PositionValueObject selectedPoint,
        UnitTypeEnum unitType)
    {
        // The joiners and the selected point are all used for positions and rotation, so null
        // input is rejected before any document edit.
        ArgumentNullException.ThrowIfNull(previousJoiner);
        ArgumentNullException.ThrowIfNull(newestJoiner);
        ArgumentNullException.ThrowIfNull(selectedPoint);

        // ユニット型の種類で生成処理を分岐
        if (unitType == UnitTypeEnum.VZ || unitType == UnitTypeEnum.HZ || unitType == UnitTypeEnum.VSU || unitType == UnitTypeEnum.HSU)
        {
            // VZ, HZ, VSU and HSU are placed at the midpoint between the two joiners, with the
            // joiner distance as the extrusion length.
            return CreateVZHZ(unitType, previousJoiner, newestJoiner, selectedPoint);
        }
        else if (unitType == UnitTypeEnum.HL || unitType == UnitTypeEnum.VL || unitType == UnitTypeEnum.HLD || unitType == UnitTypeEnum.VLD
            || unitType == UnitTypeEnum.HLVLUR || unitType == UnitTypeEnum.HLVLUL || unitType == UnitTypeEnum.HLVLR || unitType == UnitTypeEnum.HLVLL)
        {
            // The eight HL/VL types are placed at one joiner's position, with a centre length that
            // can come from the SHV domain service.
            return CreateHLVL(unitType, previousJoiner, newestJoiner, selectedPoint);
        }
        else
        {
            // Any type outside both groups is rejected. A new UnitTypeEnum member needs adding to
            // one of the lists above and to both shape conversion methods.
            throw new UnsupportedUnitTypeException(unitType);
        }
    }

    public void Delete(RoutingUnitEntity entity)
    {
        // The entity is removed from the document only if its element still exists and is valid. A
        // second Delete for the same entity therefore just clears the cache entry without error.
        ArgumentNullException.ThrowIfNull(entity);

        // Revitドキュメントから削除
        var elementId = RevitTypeConverter.ToElementId(entity.Id);
        var element = _document.GetElement(elementId);
        if (element != null && element.IsValidObject)
        {
            // The cache removal that follows runs whether or not an element was deleted here.
            _document.Delete(elementId);
        }

        // リストからも削除
        _entities.RemoveAll(e => e.Id.Equals(entity.Id));
    }

    /// <summary>
    /// IDからRevit要素を取得してドメイン要素に変換します。
    /// 見つからない場合はnullを返します。
    /// </summary>
    /// <param name="id">要素ID。</param>
    /// <param name="selectedConnectorIndex">選択されたコネクタのインデックス。</param>
    /// <param name="wiringSystem">配線方式（ドメイン値オブジェクト）。</param>
    /// <param name="material">材質（ドメイン値オブジェクト）。</param>
    /// <param name="ratedCurrent">定格電流（ドメイン値オブジェクト）。</param>
    /// <returns>ルーティングユニット、見つからない場合はnull。</returns>
    public RoutingUnitEntity? FindById(
        ElementIdValueObject id,
        int selectedConnectorIndex,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent)
    {
        // Returns null when the element is not a family instance or its shape is not one of the
        // twelve unit shapes. The result is not added to _entities.
        ArgumentNullException.ThrowIfNull(id);

        var elementId = RevitTypeConverter.ToElementId(id);
        var element = _document.GetElement(elementId);

        if (element is not Autodesk.Revit.DB.FamilyInstance familyInstance)
        {
            return null;
        }

        // ファミリインスタンスから構成部品形状を取得
        var shape = _shapeReader.GetComponentShape(id);
        // The shape comes from the injected reader, while FindByConnector uses the static
        // ComponentShapeReader method; both then go through the same mapping to a unit type.
        var unitType = ConvertShapeToUnitType(shape);
        if (unitType == null)
        {
            return null;
        }

        // コネクタを取得
        var (primaryConnector, secondaryConnector) = GetPrimaryAndSecondaryRevitConnectors(familyInstance);

        // 主コネクタがselectedConnectorIndexで指定されたコネクタの場合は主・副を入れ替え
        if (primaryConnector.Id == selectedConnectorIndex)
        {
            (primaryConnector, secondaryConnector) = (secondaryConnector, primaryConnector);
        }

        // After the swap above, a connector whose Id equals selectedConnectorIndex always ends up
        // as secondary. For example, if primary has Id 1 and the index is 1, the two are
        // exchanged; if the index matches neither connector, nothing changes. The entity uses the
        // origin, BasisZ as direction and BasisX as mount direction, the same mapping as
        // CreateConnectorEntityFromRevit.
        var primaryConnectorEntity = new ObteRo.Domain.Connector.ConnectorEntity(
            id,
            primaryConnector.Id,
            GeometryConverter.ToPositionValueObject(primaryConnector.Origin),
            GeometryConverter.ToDirectionValueObject(primaryConnector.CoordinateSystem.BasisZ),
            GeometryConverter.ToDirectionValueObject(primaryConnector.CoordinateSystem.BasisX));
        var secondaryConnectorEntity = new ObteRo.Domain.Connector.ConnectorEntity(
            id,
            secondaryConnector.Id,
            GeometryConverter.ToPositionValueObject(secondaryConnector.Origin),
            GeometryConverter.ToDirectionValueObject(secondaryConnector.CoordinateSystem.BasisZ),
            GeometryConverter.ToDirectionValueObject(secondaryConnector.CoordinateSystem.BasisX));

        // 位置を取得
        var position = GeometryConverter.ToPositionValueObject(
            ((LocationPoint)familyInstance.Location).Point);

        // The model is read from the instance, not from _model, so the entity type here does not
        // depend on SetStructuralParameters having been called.
        var model = Infrastructure.StructuralComponent.ComponentModelReader.GetComponentModelFromFamilyInstance(familyInstance);
        // Throws InvalidOperationException when the instance has no readable rated voltage, even
        // though the other structural values come from the arguments.
        var ratedVoltage = GetRatedVoltage(familyInstance);

        // SHV-UNITかEBD/SST_UNITか（モデルで判定）
        RoutingUnitEntity unit;
        // Any model other than SHV is treated as EBD/SST.
        if (model == ComponentModel.SHV)
        {
            // SHVユニットの場合は幅・高さとLengthパラメータを取得
            var width = GetRequiredWidthMm(familyInstance, "SHVユニット");
            // Width and height throw when they cannot be read. Length1 to Length3 are taken in
            // millimetres as RevitParameterReader returns them.
            var height = GetRequiredHeightMm(familyInstance, "SHVユニット");
            var length1 = RevitParameterReader.GetLengthParameterMm(familyInstance, "Length1");
            var length2 = RevitParameterReader.GetLengthParameterMm(familyInstance, "Length2");
            var length3 = RevitParameterReader.GetLengthParameterMm(familyInstance, "Length3");
            // The symbol name, the shape and the caller-supplied wiring system, material and rated
            // current are stored on the entity as given.
            unit = new ShvRoutingUnitEntity(
                id, unitType.Value, position,
                primaryConnectorEntity, secondaryConnectorEntity,
                shape,
                familyInstance.Symbol.Name,
                wiringSystem, material, ratedCurrent,
                width, height,
                length1, length2, length3,
                ratedVoltage);
        }
        else
        {
            // EBD/SST_UNITの場合
            unit = new EbdSstRoutingUnitEntity(
                id, unitType.Value, position,
                primaryConnectorEntity, secondaryConnectorEntity,
                model,
                shape,
                familyInstance.Symbol.Name,
                wiringSystem, material, ratedCurrent,
                ratedVoltage);
        }

        return unit;
    }

    /// <summary>
    /// コネクタから既存のユニットを参照します。
    /// </summary>
    public RoutingUnitEntity? FindByConnector(ObteRo.Domain.Connector.ConnectorEntity connector)
    {
        // Looks in the cache first, then rebuilds the entity from the document, reading every
        // structural value from the instance itself.
        ArgumentNullException.ThrowIfNull(connector);

        // 既存リストから探す
        var ownerId = connector.OwnerId;
        // A cached entity is returned as it stands, so it reflects the state at creation or at the
        // last ExtendArm, not any later edits made in Revit.
        var existing = _entities.FirstOrDefault(e => e.Id.Equals(ownerId));
        if (existing != null)
        {
            return existing;
        }

        // The connector's owner Id is assumed to be the unit's element Id; any element that is not
        // a family instance gives null.
        var elementId = RevitTypeConverter.ToElementId(ownerId);
        var element = _document.GetElement(elementId);
        if (element is not Autodesk.Revit.DB.FamilyInstance familyInstance)
        {
            return null;
        }

        // ファミリインスタンスからユニット情報を復元
        var shape = ComponentShapeReader.GetComponentShapeFromFamilyInstance(familyInstance);
        // Shapes that are not unit shapes give null here, just as in FindById.
        var unitType = ConvertShapeToUnitType(shape);
        if (unitType == null)
        {
            return null;
        }

        // 配線系統と材質と定格電流をファミリインスタンスから取得
        var wiringSystem = WiringSystemReader.GetWiringSystemFromFamilyInstance(familyInstance);
        // Material and rated current are read from instance parameters, so this path works without
        // SetStructuralParameters.
        var material = BusductMaterialReader.GetMaterialFromFamilyInstance(familyInstance);
        var ratedCurrent = RatedCurrentReader.GetRatedCurrentFromFamilyInstance(familyInstance);
        
        // If any of the three values is missing the result is null, whereas Create throws when its
        // stored values are missing.
        if (wiringSystem == null || material == null || ratedCurrent == null)
        {
            return null;
        }

        var position = ((LocationPoint)familyInstance.Location).Point;
        // swapConnectors is false, so primary and secondary follow the connector repository's
        // order. The rebuilt entity is not added to _entities.
        return CreateEntityFromFamilyInstance(familyInstance, unitType.Value, position, wiringSystem, material, ratedCurrent, swapConnectors: false);
    }

    /// <summary>
    /// 指定コネクタ側アームのみ +additionalLengthMm を適用します。
    /// </summary>
    public ShvRoutingUnitEntity? ExtendArm(
        ShvRoutingUnitEntity unit,
        int targetConnectorIndex,
        double additionalLengthMm)
    {
        // Lengthens one arm of an existing SHV unit, rebuilds its entity and replaces the cache
        // entry. It returns null, without throwing, when the element, the connector or a writable
        // arm parameter cannot be found.
        ArgumentNullException.ThrowIfNull(unit);
        // Zero is allowed: it rewrites the same length, regenerates and still rebuilds the entity.
        // Negative values throw before any edit.
        if (additionalLengthMm < 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(additionalLengthMm), "追加長さは0以上である必要があります。");
        }

        var elementId = RevitTypeConverter.ToElementId(unit.Id);
        // A unit whose element has gone, or is not a family instance, gives null before the
        // document is touched.
        if (_document.GetElement(elementId) is not Autodesk.Revit.DB.FamilyInstance familyInstance)
        {
            return null;
        }

        // The target is matched by connector Id among the instance's valid connectors. An unknown
        // Id returns null before any parameter is changed.
        var targetConnector = Infrastructure.Connector.ConnectorRepository
            .GetValidConnectors(familyInstance)
            .FirstOrDefault(c => c.Id == targetConnectorIndex);
        if (targetConnector == null)
        {
            return null;
        }

        // Only Length1 and Length3 are probed, in that order, so the centre extrusion Length2 is
        // never extended here. Probing edits and restores each candidate in turn.
        var candidateLengthParameter = FindArmParameter(familyInstance, targetConnector, new[] { "Length1", "Length3" });
        if (candidateLengthParameter == null)
        {
            return null;
        }

        var lengthParameter = RevitParameterReader.GetInstanceParameter(familyInstance, candidateLengthParameter);
        // The chosen arm must be a writable double instance parameter. A type parameter with the
        // same name is not changed on this path, unlike in ApplyLengthParameters.
        if (lengthParameter == null || lengthParameter.IsReadOnly || lengthParameter.StorageType != StorageType.Double)
        {
            return null;
        }

        // Example: a current 1.5 ft (457.2 mm) plus 100 mm adds about 0.3281 ft, giving about
        // 1.8281 ft, which is 557.2 mm.
        var currentLengthFt = lengthParameter.AsDouble();
        var additionalLengthFt = additionalLengthMm / MillimetresPerFoot;
        var newLengthFt = currentLengthFt + additionalLengthFt;
        lengthParameter.Set(newLengthFt);
        // Regenerating makes the location and connector origins read below reflect the new arm
        // length.
        _document.Regenerate();

        var position = ((LocationPoint)familyInstance.Location).Point;
        // A shape with no unit type returns null after the new length has already been set, and
        // the cache is left unchanged.
        var unitType = ConvertShapeToUnitType(unit.Shape);
        if (unitType == null)
        {
            return null;
        }

        // The rebuild uses the unit's own wiring system, material and rated current, so this path
        // also works without SetStructuralParameters.
        var updatedEntity = CreateEntityFromFamilyInstance(
            familyInstance,
            unitType.Value,
            position,
            unit.WiringSystem,
            unit.Material,
            unit.RatedCurrent,
            swapConnectors: false);

        _entities.RemoveAll(e => e.Id.Equals(unit.Id));
        // The old cache entry is replaced rather than duplicated. The cast gives null if the
        // instance's model is not SHV, even though the length was changed.
        _entities.Add(updatedEntity);
        return updatedEntity as ShvRoutingUnitEntity;
    }

    /// <summary>
    /// 回転後の最終配置で，上流側コネクタを動かすアームに上流アーム長を，もう一方のアームに下流アーム長を設定します。
    /// SHV以外，または両アーム長の差が0.5mm未満の場合は何もしません。
    /// </summary>
    private void CorrectArmLengthsAfterRotationIfNeeded(
        Autodesk.Revit.DB.FamilyInstance familyInstance,
        Autodesk.Revit.DB.Connector upstreamConnector,
        double upstreamArmLengthMm,
        double downstreamArmLengthMm)
    {
        // Uses the stored _model, not the instance's own model, to decide whether any SHV
        // correction applies.
        if (_model != ComponentModel.SHV)
        {
            return;
        }

        // Example: 500 mm and 500.3 mm differ by 0.3 mm, so nothing changes and the lengths set
        // before rotation stay. For 500 mm and 620 mm the arms are reassigned.
        if (Math.Abs(upstreamArmLengthMm - downstreamArmLengthMm) < 0.5)
        {
            return;
        }

        // 上流側コネクタを動かすアームのパラメータを判定
        var upstreamArmParameter = FindArmParameter(familyInstance, upstreamConnector, new[] { "Length1", "Length3" });
        if (upstreamArmParameter == null)
        {
            return;
        }

        // The downstream arm is simply the other member of the Length1/Length3 pair.
        var downstreamArmParameter = upstreamArmParameter == "Length1" ? "Length3" : "Length1";
        // Both lengths are converted from mm to ft, for example 620 mm to about 2.034 ft, and
        // written to both instance and type parameters.
        ApplyLengthParameters(
            familyInstance,
            new Dictionary<string, double>
            {
                [upstreamArmParameter] = upstreamArmLengthMm / MillimetresPerFoot,
                [downstreamArmParameter] = downstreamArmLengthMm / MillimetresPerFoot
            });

        // Regenerating here lets the later clamp and alignment read the corrected geometry.
        _document.Regenerate();
    }

    /// <summary>
    /// ターゲットコネクタの位置を動かすアーム長パラメータを特定します。
    /// 候補パラメータへ微小値を加えた際にターゲットコネクタが移動した方をアーム長とみなします。
    /// </summary>
    private string? FindArmParameter(
        Autodesk.Revit.DB.FamilyInstance familyInstance,
        Autodesk.Revit.DB.Connector targetConnector,
        string[] candidateParams)
    {
        // The origin is captured before probing. The check then reads targetConnector.Origin again
        // after each Regenerate and compares it with this point.
        var originalPosition = targetConnector.Origin;
        // 0.001 ft is 0.3048 mm, a small enough change to probe the geometry without affecting the
        // final value, since it is undone in the finally block.
        const double probeFt = 0.001; // 約0.3mm

        foreach (var paramName in candidateParams)
        {
            var parameter = RevitParameterReader.GetInstanceParameter(familyInstance, paramName);
            // Candidates that are missing, read-only or not doubles are skipped without being
            // probed.
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Double)
            {
                continue;
            }

            var originalValue = parameter.AsDouble();
            var moved = false;

            // The finally block restores the original value and regenerates even if Set or
            // Regenerate throws, so probing leaves no net change in the parameter.
            try
            {
                parameter.Set(originalValue + probeFt);
                _document.Regenerate();

                // The 0.0005 ft (about 0.15 mm) threshold is half the probe, so an arm that moves
                // the connector by the full 0.001 ft counts as moved, while tiny numeric drift
                // does not.
                if (targetConnector.Origin.DistanceTo(originalPosition) > 0.0005)
                {
                    moved = true;
                }
            }
            finally
            {
                parameter.Set(originalValue);
                _document.Regenerate();
            }

            if (moved)
            {
                // The first candidate that moves the connector wins, so the order of
                // candidateParams decides ties.
                return paramName;
            }
        }

        // Null means no candidate was writable or none moved the connector; callers then skip
        // their correction or return null.
        return null;
    }

    /// <summary>
    /// Shape値をUnitTypeEnumに変換します。
    /// </summary>
    private static UnitTypeEnum? ConvertShapeToUnitType(ComponentShape shape)
    {
        // The inverse of ConvertUnitTypeToShape for the twelve unit shapes. Any other shape,
        // including Unknown, gives null, which the find and extend methods treat as "not a unit".
        switch (shape)
        {
            case ComponentShape.Vz: return UnitTypeEnum.VZ;
            case ComponentShape.Hz: return UnitTypeEnum.HZ;
            case ComponentShape.Vl: return UnitTypeEnum.VL;
            case ComponentShape.Hl: return UnitTypeEnum.HL;
            case ComponentShape.Vsu: return UnitTypeEnum.VSU;
            case ComponentShape.Hsu: return UnitTypeEnum.HSU;
            case ComponentShape.Vld: return UnitTypeEnum.VLD;
            case ComponentShape.Hld: return UnitTypeEnum.HLD;
            case ComponentShape.HLVLUR: return UnitTypeEnum.HLVLUR;
            case ComponentShape.HLVLUL: return UnitTypeEnum.HLVLUL;
            case ComponentShape.HLVLR: return UnitTypeEnum.HLVLR;
            case ComponentShape.HLVLL: return UnitTypeEnum.HLVLL;
            default: return null;
        }
    }

    private RoutingUnitEntity CreateVZHZ(
        UnitTypeEnum unitType,
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner,
        PositionValueObject selectedPoint)
    {
        // 1. ファミリシンボルの取得
        var familySymbol = GetFamilySymbol(unitType);

        // 2. ジョイナーの間の中点を計算
        var previousPosition = GeometryConverter.ToXYZ(previousJoiner.Position);
        // Example: previous (0,0,0) and newest (10,0,0) in feet give a midpoint of (5,0,0) and a
        // Length2 of 10 ft.
        var newestPosition = GeometryConverter.ToXYZ(newestJoiner.Position);
        var midPoint = (previousPosition + newestPosition) / 2;

        // 3. 2つのジョイナー間の距離を計算（押し出し長さに使用）
        var length = previousPosition.DistanceTo(newestPosition);

        // 4. ファミリインスタンスを生成
        var familyInstance = CreateFamilyInstance(familySymbol, midPoint, length);

        // Only HZ and HSU count as vertical. The flag only chooses the height-based default arm
        // length in GetDefaultShvArmLengthMm.
        var isVertical = unitType == UnitTypeEnum.HZ || unitType == UnitTypeEnum.HSU;

        // 4-1. SHVの場合，ジョイナーごとのアーム長をLength1/Length3へ割り当てる
        ApplyArmLengthsForShvVzHzIfNeeded(familyInstance, previousJoiner, newestJoiner, isVertical: isVertical);

        // 5. 回転処理（SHV以外は最新ジョイナーの副コネクタ方向を軸方向へ吸着して渡す）
        var primaryConnectorDirectionForSymmetry = _model == ComponentModel.SHV
            ? (XYZ?)null
            : GetNewestJoinerSecondaryDirection(newestJoiner);
        // For SHV the symmetry direction is null and axis snapping is off. Other models pass the
        // newest joiner's secondary direction snapped to an axis.
        _rotationService.RotateVZHZ(
            familyInstance,
            previousJoiner,
            midPoint,
            newestPosition,
            GeometryConverter.ToXYZ(selectedPoint),
            primaryConnectorDirectionForSymmetry,
            applyAxisSnap: _model != ComponentModel.SHV);

        // 5.1 SHV-UNITの始端・後端アーム長を回転後に最終確定する
        if (_model == ComponentModel.SHV)
        {
            // ジョイナーからアーム長が得られない場合の既定値
            var fallbackArmLengthMm = GetDefaultShvArmLengthMm(familyInstance, isVertical: isVertical);

            // The previous joiner supplies its primary arm (Length1Mm) and the newest joiner its
            // secondary arm (Length2Mm). A non-SHV, non-elbow or non-positive value falls back to
            // the single default used for both arms.
            var upstreamArmLengthMm = GetShvJoinerArmLengthMm(previousJoiner, usePrimaryArm: true)
                ?? fallbackArmLengthMm;
            // The same values were already written before rotation; they are recomputed here so
            // the correction can place them on the arms that now face each joiner.
            var downstreamArmLengthMm = GetShvJoinerArmLengthMm(newestJoiner, usePrimaryArm: false)
                ?? fallbackArmLengthMm;

            // 回転後の主コネクタを上流側コネクタとして使用
            var (upstreamUnitConnector, _) = GetPrimaryAndSecondaryRevitConnectors(familyInstance);

            // The primary connector after rotation is treated as upstream, and
            // CorrectArmLengthsAfterRotationIfNeeded probes for which of Length1/Length3 moves it.
            CorrectArmLengthsAfterRotationIfNeeded(
                familyInstance,
                upstreamUnitConnector,
                upstreamArmLengthMm,
                downstreamArmLengthMm);
            // The clamp runs last, so minimum manufacturable lengths override any joiner-derived
            // arm lengths that are too short.
            ClampShvArmLengthsToAvoidManufacturingNg(familyInstance);
        }

        // 5.2 SHV以外は主コネクタを直前ジョイナーの主コネクタ位置へ合わせる
        if (_model != ComponentModel.SHV)
        {
            // The whole instance is moved so its primary connector sits on the previous joiner's
            // primary connector origin. SHV units skip this step on this path.
            AlignFamilyInstancePrimaryConnector(
                familyInstance,
                GeometryConverter.ToXYZ(previousJoiner.PrimaryConnector.Origin),
                useSecondaryAsPrimary: false);
        }

        // 6. サービススペースパラメータを0に設定
        var serviceSpaceParam = familyInstance.LookupParameter("サービススペース");
        // The parameter is found by name and set to 0 only if it exists and is writable; no
        // Regenerate follows, unlike the other edits.
        if (serviceSpaceParam != null && !serviceSpaceParam.IsReadOnly)
        {
            serviceSpaceParam.Set(0);
        }

        // 7. エンティティを作成
        var entity = CreateEntityFromFamilyInstance(familyInstance, unitType, midPoint);
        // The entity records midPoint, the point before rotation and alignment, as its position,
        // and it is cached for FindByConnector.
        _entities.Add(entity);

        return entity;
    }

    private RoutingUnitEntity CreateHLVL(
        UnitTypeEnum unitType,
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner,
        PositionValueObject selectedPoint)
    {
        // 1. ジョイナーの位置を取得
        var previousPosition = GeometryConverter.ToXYZ(previousJoiner.Position);
        // A vertical previous joiner makes the newest joiner's position the placement point;
        // otherwise the previous joiner's position is used.
        var newestPosition = GeometryConverter.ToXYZ(newestJoiner.Position);

        // 2. 中央の長さ（押し出し長さ）を計算
        var centralLength = ComputeHlvlCenterLength(previousJoiner, newestJoiner, previousPosition, newestPosition);

        // 3. 配置基準位置を計算
        var isPreviousVertical = IsVerticalJoinerForHlvl(previousJoiner);
        var placementPosition = isPreviousVertical 
            ? newestPosition
            : previousPosition;

        // 4. ファミリシンボルの取得
        var familySymbol = GetFamilySymbol(unitType);

        // Only VL and VLD set this flag, and it only feeds negateRollTarget in the rotation call.
        var isVerticalUnitType = unitType == UnitTypeEnum.VL || unitType == UnitTypeEnum.VLD;

        // 5. HL/VLファミリインスタンスを生成
        // 押し出し長さが製造不可となる値より短くならないよう，生成前に引き上げる
        if (_model is ComponentModel.EBD or ComponentModel.SST)
        {
            // EBD and SST clamp the extrusion length by height before placement, SHV clamps it by
            // width and height below, and any other model is placed unclamped.
            centralLength = ClampLengthToAvoidManufacturingNg(familySymbol, centralLength);
        }

        // SHV-UNITも押し出し長さ（Length2）を生成前に引き上げる
        if (_model == ComponentModel.SHV)
        {
            centralLength = ClampShvLength2ToAvoidManufacturingNg(familySymbol, centralLength);
        }

        // The instance is validated after creation, so a Length2 that still produces no geometry
        // throws here instead of giving a unit without connectors.
        var familyInstance = CreateFamilyInstance(familySymbol, placementPosition, centralLength);

        // 6. 最新ジョイナーの下流側が鉛直かどうか
        var isNewestVertical = IsVerticalDownstreamJoinerForHlvl(newestJoiner);

        // 6.1 SHVの場合，ジョイナーごとのアーム長をLength1/Length3へ割り当てる
        ApplyArmLengthsForShvHlvlIfNeeded(
            familyInstance,
            previousJoiner,
            newestJoiner,
            upstreamIsVertical: isPreviousVertical,
            downstreamIsVertical: isNewestVertical);

        // 7. primary / secondary コネクタを決定する（直前ジョイナーが鉛直の場合は入れ替え）
        var (primaryConnector, secondaryConnector) = GetConnectorsByPrimarySelection(
            familyInstance,
            useSecondaryAsPrimary: isPreviousVertical);

        // 8. 回転処理
        var primaryConnectorDirectionForSymmetry = _model == ComponentModel.SHV
            ? GetShvElbowPairSecondaryTargetDirection(previousJoiner, newestJoiner)
            : GetNewestJoinerSecondaryDirection(newestJoiner);
        // negateRollTarget is true when the previous joiner is vertical or the unit is VL/VLD. The
        // connector pair passed in is already swapped when the previous joiner is vertical.
        _rotationService.RotateHLVL(
            familyInstance,
            previousJoiner,
            placementPosition,
            newestPosition,
            GeometryConverter.ToXYZ(selectedPoint),
            primaryConnector,
            secondaryConnector,
            primaryConnectorDirectionForSymmetry,
            applyAxisSnap: _model != ComponentModel.SHV,
            negateRollTarget: isPreviousVertical || isVerticalUnitType);

        // 8.2 SHV-UNIT: 始端・後端アーム長を回転後に最終確定する
        if (_model == ComponentModel.SHV)
        {
            // Each side gets its own orientation-based default, unlike VZ/HZ where one default
            // serves both arms; joiner arm lengths override them below.
            var upstreamArmLengthMm = GetDefaultShvArmLengthMm(familyInstance, isPreviousVertical);
            var downstreamArmLengthMm = GetDefaultShvArmLengthMm(familyInstance, isNewestVertical);

            var upstreamArmLengthOverrideMm = GetShvJoinerArmLengthMm(previousJoiner, usePrimaryArm: true);
            if (upstreamArmLengthOverrideMm != null)
            {
                upstreamArmLengthMm = upstreamArmLengthOverrideMm.Value;
            }

            var downstreamArmLengthOverrideMm = GetShvJoinerArmLengthMm(newestJoiner, usePrimaryArm: false);
            if (downstreamArmLengthOverrideMm != null)
            {
                downstreamArmLengthMm = downstreamArmLengthOverrideMm.Value;
            }

            // 回転後の主コネクタを取得し直して上流側コネクタとして使用
            var refreshedPrimaryConnector = ConnectorRepository.GetConnectorById(familyInstance, primaryConnector.Id);
            // The connector is fetched again by Id after rotation. primaryConnector may be the
            // family's non-primary connector when the pair was swapped. If it is not found, the
            // correction is skipped but the clamp still runs.
            if (refreshedPrimaryConnector != null)
            {
                CorrectArmLengthsAfterRotationIfNeeded(
                    familyInstance,
                    refreshedPrimaryConnector,
                    upstreamArmLengthMm,
                    downstreamArmLengthMm);
            }

            // アーム長が製造不可となる値を下回らないよう引き上げる
            ClampShvArmLengthsToAvoidManufacturingNg(familyInstance);
        }

        // 8.3 基準コネクタを直前ジョイナーの主コネクタ位置へ合わせる
        AlignFamilyInstancePrimaryConnector(
            familyInstance,
            GeometryConverter.ToXYZ(previousJoiner.PrimaryConnector.Origin),
            useSecondaryAsPrimary: isPreviousVertical);

        // 9. エンティティを作成
        var entity = CreateEntityFromFamilyInstance(familyInstance, unitType, placementPosition, swapConnectors: isPreviousVertical);
        // swapConnectors mirrors useSecondaryAsPrimary in the alignment above, so the connector
        // moved onto the previous joiner's primary origin becomes the entity's primary connector.
        _entities.Add(entity);

        return entity;
    }


    /// <summary>
    /// HL/VLの押し出し長さが製造不可となる値（高さの半分 + 35mm）より短くならないよう引き上げます。
    /// </summary>
    private static double ClampLengthToAvoidManufacturingNg(
        Autodesk.Revit.DB.FamilySymbol familySymbol,
        double lengthFt)
    {
        // A missing, empty or non-double height leaves the length unchanged, so no clamp is
        // applied for such a symbol.
        var heightParameter = RevitParameterReader.GetTypeParameter(familySymbol, "高さ");
        if (heightParameter == null || !heightParameter.HasValue || heightParameter.StorageType != StorageType.Double)
        {
            return lengthFt;
        }

        var heightMm = heightParameter.AsDouble() * MillimetresPerFoot;
        // Example: a height of 150 mm gives a minimum of 75 + 35 = 110 mm, about 0.3609 ft. A
        // length of 0.3 ft is raised to that value, while 0.5 ft is kept.
        var minClampMm = heightMm / 2.0 + 35.0;
        var minClampFt = minClampMm / MillimetresPerFoot;
        return lengthFt < minClampFt ? minClampFt : lengthFt;
    }

    /// <summary>
    /// SHV-UNITの押し出し長さ（Length2）が製造不可となる値（幅と高さの平均 + 136mm）より短くならないよう引き上げます。
    /// </summary>
    private static double ClampShvLength2ToAvoidManufacturingNg(
        Autodesk.Revit.DB.FamilySymbol familySymbol,
        double lengthFt)
    {
        var widthParameter = RevitParameterReader.GetTypeParameter(familySymbol, "幅");
        var heightParameter = RevitParameterReader.GetTypeParameter(familySymbol, "高さ");
        // Both width and height must be readable doubles; if either is not, the length passes
        // through unchanged.
        if (widthParameter == null || !widthParameter.HasValue || widthParameter.StorageType != StorageType.Double
            || heightParameter == null || !heightParameter.HasValue || heightParameter.StorageType != StorageType.Double)
        {
            return lengthFt;
        }

        var widthMm = widthParameter.AsDouble() * MillimetresPerFoot;
        var heightMm = heightParameter.AsDouble() * MillimetresPerFoot;
        // Example: a width of 200 mm and a height of 100 mm give a minimum of 150 + 136 = 286 mm,
        // about 0.9383 ft.
        var minClampMm = (widthMm + heightMm) / 2.0 + 136.0;
        var minClampFt = minClampMm / MillimetresPerFoot;
        return lengthFt < minClampFt ? minClampFt : lengthFt;
    }

    /// <summary>
    /// 始端・中央・後端アーム長（Length1・Length2・Length3）が製造不可となる値を下回らないよう引き上げます。
    /// </summary>
    private void ClampShvArmLengthsToAvoidManufacturingNg(Autodesk.Revit.DB.FamilyInstance familyInstance)
    {
        var unitWidthMm = BusductDimensionReader.GetWidthMm(familyInstance);
        var unitHeightMm = BusductDimensionReader.GetHeightMm(familyInstance);
        // Without a width and height there is no minimum to compute, so the arms are left as they
        // are.
        if (unitWidthMm == null || unitHeightMm == null)
        {
            return;
        }

        var upstreamArmParameter = RevitParameterReader.GetInstanceParameter(familyInstance, "Length1");
        var middleArmParameter = RevitParameterReader.GetInstanceParameter(familyInstance, "Length2");
        var downstreamArmParameter = RevitParameterReader.GetInstanceParameter(familyInstance, "Length3");
        // All three parameters must exist as doubles; otherwise nothing is clamped at all, not
        // even the valid ones.
        if (upstreamArmParameter == null || middleArmParameter == null || downstreamArmParameter == null
            || upstreamArmParameter.StorageType != StorageType.Double
            || middleArmParameter.StorageType != StorageType.Double
            || downstreamArmParameter.StorageType != StorageType.Double)
        {
            return;
        }

        var currentUpstreamArmMm = upstreamArmParameter.AsDouble() * MillimetresPerFoot;
        var currentMiddleArmMm = middleArmParameter.AsDouble() * MillimetresPerFoot;
        var currentDownstreamArmMm = downstreamArmParameter.AsDouble() * MillimetresPerFoot;

        // Example: a width of 200 mm and a height of 100 mm give minimums of 410 mm for Length1,
        // 286 mm for Length2 and 515 mm for Length3. Length1 always uses width and Length3 always
        // uses height.
        var minUpstreamArmMm = unitWidthMm.Value / 2.0 + 310.0;
        var minMiddleArmMm = (unitWidthMm.Value + unitHeightMm.Value) / 2.0 + 136.0;
        var minDownstreamArmMm = unitHeightMm.Value / 2.0 + 465.0;

        // Lengths are only ever raised, never shortened. A read-only parameter keeps its current
        // value even when it is below the minimum.
        var newUpstreamArmMm = Math.Max(currentUpstreamArmMm, minUpstreamArmMm);
        var newMiddleArmMm = Math.Max(currentMiddleArmMm, minMiddleArmMm);
        var newDownstreamArmMm = Math.Max(currentDownstreamArmMm, minDownstreamArmMm);

        var changed = false;
        if (!upstreamArmParameter.IsReadOnly && newUpstreamArmMm > currentUpstreamArmMm)
        {
            upstreamArmParameter.Set(newUpstreamArmMm / MillimetresPerFoot);
            changed = true;
        }

        if (!middleArmParameter.IsReadOnly && newMiddleArmMm > currentMiddleArmMm)
        {
            middleArmParameter.Set(newMiddleArmMm / MillimetresPerFoot);
            changed = true;
        }

        if (!downstreamArmParameter.IsReadOnly && newDownstreamArmMm > currentDownstreamArmMm)
        {
            downstreamArmParameter.Set(newDownstreamArmMm / MillimetresPerFoot);
            changed = true;
        }

        if (changed)
        {
            // Regenerates only when at least one parameter was written, which avoids an extra
            // regeneration when all arms already meet the minimums.
            _document.Regenerate();
        }
    }

    /// <summary>
    /// HL/VL中央押し出し長さ（ft）を算出します。
    /// 両ジョイナーがSHVエルボの場合はドメインサービスで算出し，それ以外はジョイナー間距離を使用します。
    /// </summary>
    private static double ComputeHlvlCenterLength(
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner,
        Autodesk.Revit.DB.XYZ basePosition,
        Autodesk.Revit.DB.XYZ newestPosition)
    {
        // If either joiner is not an elbow, the straight distance between the two positions
        // becomes the centre length.
        if (!JoinerTypeEnumExtensions.IsElbow(previousJoiner.JoinerType)
            || !JoinerTypeEnumExtensions.IsElbow(newestJoiner.JoinerType))
        {
            return basePosition.DistanceTo(newestPosition);
        }

        // Both joiners must be SHV joiners as well as elbows. An elbow pair where either is not
        // SHV falls through to the straight distance.
        if (previousJoiner is ShvRoutingJoinerEntity shvPrevious
            && newestJoiner is ShvRoutingJoinerEntity shvNewest)
        {
            // SHVエルボ同士の場合はドメインサービスで求めた長さをLength2として使用する
            var lengthMm = ObteRo.Domain.Unit.SHVUnitConversionDomainService.ComputeHlvlCenterLengthMm(shvPrevious, shvNewest);
            // The domain service works in mm; for example, 914.4 mm becomes 3 ft for Length2.
            return lengthMm / MillimetresPerFoot;
        }

        return basePosition.DistanceTo(newestPosition);
    }


    /// <summary>
    /// HL/VLファミリインスタンスのprimary/secondaryコネクタを，ファミリ定義のPrimary設定から取得します。
    /// useSecondaryAsPrimaryがtrueの場合は入れ替えて返します。
    /// </summary>
    /// <returns>(primaryConnector, secondaryConnector)。</returns>
    private static (Autodesk.Revit.DB.Connector primary, Autodesk.Revit.DB.Connector secondary) GetConnectorsByPrimarySelection(
        Autodesk.Revit.DB.FamilyInstance familyInstance,
        bool useSecondaryAsPrimary)
    {
        // Reads every connector on the instance and splits them by the family's IsPrimary flag,
        // not by the connector repository's order.
        var connectors = familyInstance.MEPModel.ConnectorManager.Connectors
            .Cast<Autodesk.Revit.DB.Connector>()
            .ToList();

        var primaryCandidates = connectors
            .Where(c => c.GetMEPConnectorInfo().IsPrimary)
            .ToList();
        var secondaryCandidates = connectors
            .Where(c => !c.GetMEPConnectorInfo().IsPrimary)
            .ToList();

        // Exactly one primary and one non-primary connector are required, so the total must be
        // two. A family with three connectors throws even if only one is primary.
        if (primaryCandidates.Count != 1 || secondaryCandidates.Count != 1)
        {
            throw new InvalidOperationException(
                $"ファミリ「{familyInstance.Symbol.Family.Name} : {familyInstance.Symbol.Name}」のコネクタのPrimary設定が不正です。" +
                $"コネクタ総数={connectors.Count}, Primary設定数={primaryCandidates.Count}, 非Primary設定数={secondaryCandidates.Count}。" +
                "ファミリエディタでコネクタのPrimary設定を確認してください（Primaryはちょうど1つのコネクタにのみ設定する必要があります）。");
        }

        var originalPrimary = primaryCandidates[0];
        var originalSecondary = secondaryCandidates[0];
        // With useSecondaryAsPrimary set, the family's non-primary connector is returned as
        // primary, so callers see the swapped pair.
        return useSecondaryAsPrimary
            ? (originalSecondary, originalPrimary)
            : (originalPrimary, originalSecondary);
    }

    /// <summary>
    /// ジョイナーが鉛直方向かどうかを判定します（HL/VL用）。
    /// </summary>
    private static bool IsVerticalJoinerForHlvl(RoutingJoinerEntity previousJoiner)
    {
        // Elbow is always treated as vertical and Tee as horizontal. Other types are vertical when
        // the primary direction's Z component is strictly the largest: (0.1, 0.2, 0.97) is
        // vertical, while (0.7071, 0, 0.7071) is not, because a tie fails the strict comparison.
        if (previousJoiner.JoinerType == JoinerTypeEnum.Elbow)
        {
            return true;
        }
        else if (previousJoiner.JoinerType == JoinerTypeEnum.Tee)
        {
            return false;
        }
        else
        {
            // それ以外は主コネクタの方向で判定
            var primaryConnector = previousJoiner.PrimaryConnector;
            var direction = primaryConnector.Direction;
            var directionX = Math.Abs(direction.X);
            var directionY = Math.Abs(direction.Y);
            var directionZ = Math.Abs(direction.Z);
            return directionZ > directionX && directionZ > directionY; // Z成分が最大なら鉛直
        }
    }

    /// <summary>
    /// 最新ジョイナーの下流側（副コネクタ側）が鉛直方向かどうかを判定します（HL/VL用）。
    /// </summary>
    private static bool IsVerticalDownstreamJoinerForHlvl(RoutingJoinerEntity newestJoiner)
    {
        // Same rules as IsVerticalJoinerForHlvl, except that the direction comes from the newest
        // joiner's secondary connector, the side facing downstream.
        if (newestJoiner.JoinerType == JoinerTypeEnum.Elbow)
        {
            return true;
        }
        else if (newestJoiner.JoinerType == JoinerTypeEnum.Tee)
        {
            return false;
        }
        else
        {
            var secondaryConnector = newestJoiner.SecondaryConnector;
            var direction = secondaryConnector.Direction;
            var directionX = Math.Abs(direction.X);
            var directionY = Math.Abs(direction.Y);
            var directionZ = Math.Abs(direction.Z);
            return directionZ > directionX && directionZ > directionY;
        }
    }

    /// <summary>
    /// VZ/HZユニットのアーム長をジョイナーごとに設定します（SHVのみ）。
    /// 始端（Length1）は直前ジョイナー，後端（Length3）は最新ジョイナーのアーム長を使用し，
    /// 取得できない場合は既定のアーム長を使用します。
    /// </summary>
    private void ApplyArmLengthsForShvVzHzIfNeeded(
        Autodesk.Revit.DB.FamilyInstance familyInstance,
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner,
        bool isVertical)
    {
        // Non-SHV models return without writing, so no arm parameter is touched.
        if (_model != ComponentModel.SHV)
        {
            return;
        }

        // One default serves both arms, from height when isVertical is true and from width
        // otherwise.
        var fallbackArmLengthMm = GetDefaultShvArmLengthMm(familyInstance, isVertical);
        var upstreamArmLengthMm = GetShvJoinerArmLengthMm(previousJoiner, usePrimaryArm: true) ?? fallbackArmLengthMm;
        var downstreamArmLengthMm = GetShvJoinerArmLengthMm(newestJoiner, usePrimaryArm: false) ?? fallbackArmLengthMm;
        var lengthsFtByParameter = new Dictionary<string, double>
        {
            ["Length1"] = upstreamArmLengthMm / MillimetresPerFoot,
            ["Length3"] = downstreamArmLengthMm / MillimetresPerFoot
        };
        // Both instance and type parameters are written; the Regenerate that follows lets rotation
        // see the new arm geometry.
        ApplyLengthParameters(familyInstance, lengthsFtByParameter);
        _document.Regenerate();
    }

    /// <summary>
    /// HL/VLユニットのアーム長をジョイナーごとに設定します（SHVのみ）。
    /// 始端=直前ジョイナー，後端=最新ジョイナーのアーム長を使用し，
    /// 取得できない場合はそれぞれの向きに応じた既定のアーム長を使用します。
    /// </summary>
    private void ApplyArmLengthsForShvHlvlIfNeeded(
        Autodesk.Revit.DB.FamilyInstance familyInstance,
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner,
        bool upstreamIsVertical,
        bool downstreamIsVertical)
    {
        if (_model != ComponentModel.SHV)
        {
            return;
        }

        // Each side's default uses that side's orientation, so an upstream vertical and downstream
        // horizontal pair can get different fallbacks.
        var upstreamFallbackMm = GetDefaultShvArmLengthMm(familyInstance, upstreamIsVertical);
        var downstreamFallbackMm = GetDefaultShvArmLengthMm(familyInstance, downstreamIsVertical);
        var upstreamArmMm = GetShvJoinerArmLengthMm(previousJoiner, usePrimaryArm: true) ?? upstreamFallbackMm;
        var downstreamArmMm = GetShvJoinerArmLengthMm(newestJoiner, usePrimaryArm: false) ?? downstreamFallbackMm;
        var lengthsFtByParameter = new Dictionary<string, double>
        {
            ["Length1"] = upstreamArmMm / MillimetresPerFoot,
            ["Length3"] = downstreamArmMm / MillimetresPerFoot
        };
        ApplyLengthParameters(familyInstance, lengthsFtByParameter);
        _document.Regenerate();
    }

    /// <summary>
    /// SHVユニットの既定アーム長を返します（鉛直は高さから，水平は幅から算出）。
    /// ジョイナーからアーム長が取得できない場合の既定値として参照します。
    /// </summary>
    private static double GetDefaultShvArmLengthMm(Autodesk.Revit.DB.FamilyInstance familyInstance, bool isVertical)
    {
        // Both dimensions are read, but only the one needed by isVertical must exist; the other
        // may be missing without an exception.
        var widthMm = BusductDimensionReader.GetWidthMm(familyInstance);
        var heightMm = BusductDimensionReader.GetHeightMm(familyInstance);
        return isVertical
            ? SHVUnitConversionDomainService.ComputeVlLengthMm(heightMm
                ?? throw new InvalidOperationException("SHVバスダクトのタイプパラメータ「高さ」が取得できません。"))
            : SHVUnitConversionDomainService.ComputeHlLengthMm(widthMm
                ?? throw new InvalidOperationException("SHVバスダクトのタイプパラメータ「幅」が取得できません。"));
    }

    /// <summary>
    /// ジョイナーからSHVエルボのアーム長（主コネクタ側または副コネクタ側）を取り出します。
    /// ジョイナーがSHVエルボ以外，またはアーム長が0以下の場合はnullを返します。
    /// </summary>
    private static double? GetShvJoinerArmLengthMm(RoutingJoinerEntity joiner, bool usePrimaryArm)
    {
        // Only SHV elbow joiners carry arm lengths here; any other joiner gives null so the caller
        // uses its default.
        if (joiner is not ShvRoutingJoinerEntity shvJoiner)
        {
            return null;
        }

        if (!JoinerTypeEnumExtensions.IsElbow(shvJoiner.JoinerType))
        {
            return null;
        }

        // The primary arm maps to Length1Mm and the secondary arm to Length2Mm. Zero or negative
        // values give null, so a default is used instead.
        var armLengthMm = usePrimaryArm ? shvJoiner.Length1Mm : shvJoiner.Length2Mm;
        return armLengthMm > 0 ? armLengthMm : null;
    }

    /// <summary>
    /// SHVで両ジョイナーがエルボの場合に，最新ジョイナーの副コネクタ方向を軸方向へ吸着して返します。
    /// それ以外はnullを返します。
    /// </summary>
    private Autodesk.Revit.DB.XYZ? GetShvElbowPairSecondaryTargetDirection(
        RoutingJoinerEntity previousJoiner,
        RoutingJoinerEntity newestJoiner)
    {
        // Null is returned for non-SHV models or when either joiner is not an elbow, so rotation
        // receives no symmetry direction in those cases.
        if (_model != ComponentModel.SHV
            || !JoinerTypeEnumExtensions.IsElbow(previousJoiner.JoinerType)
            || !JoinerTypeEnumExtensions.IsElbow(newestJoiner.JoinerType))
        {
            return null;
        }

        // The newest joiner's secondary direction is snapped to an axis, so slight skew in the
        // joiner does not tilt the unit.
        return SnapToNearestAxis(GeometryConverter.ToXYZ(newestJoiner.SecondaryConnector.Direction));
    }

    /// <summary>
    /// 最新ジョイナーの副コネクタ方向を軸方向へ吸着して返します。
    /// </summary>
    private static Autodesk.Revit.DB.XYZ GetNewestJoinerSecondaryDirection(RoutingJoinerEntity newestJoiner)
    {
        return SnapToNearestAxis(GeometryConverter.ToXYZ(newestJoiner.SecondaryConnector.Direction));
    }

    /// <summary>
    /// ベクトルを最も近い軸方向（＋X/−X/＋Y/−Y/＋Z/−Z）へ吸着します。
    /// </summary>
    private static Autodesk.Revit.DB.XYZ SnapToNearestAxis(Autodesk.Revit.DB.XYZ direction)
    {
        // Ties favour Z first and then X over Y. Examples: (0.6, 0.6, 0.5) becomes +X, (0.5, -0.5,
        // 0.5) becomes +Z, (0.3, -0.8, 0.1) becomes -Y, and a zero vector becomes +Z.
        var absX = Math.Abs(direction.X);
        var absY = Math.Abs(direction.Y);
        var absZ = Math.Abs(direction.Z);
        if (absZ >= absX && absZ >= absY)
        {
            return new Autodesk.Revit.DB.XYZ(0, 0, direction.Z >= 0 ? 1 : -1);
        }
        else if (absX >= absY)
        {
            return new Autodesk.Revit.DB.XYZ(direction.X >= 0 ? 1 : -1, 0, 0);
        }
        else
        {
            return new Autodesk.Revit.DB.XYZ(0, direction.Y >= 0 ? 1 : -1, 0);
        }
    }

    /// <summary>
    /// インスタンスパラメータとタイプパラメータの双方に長さ（フィート）を設定します。
    /// </summary>
    private static void ApplyLengthParameters(
        Autodesk.Revit.DB.FamilyInstance familyInstance,
        Dictionary<string, double> lengthsFtByParameterName)
    {
        // No Regenerate runs inside this loop, so callers regenerate after it. Each parameter that
        // is missing, read-only or not a double is skipped silently.
        foreach (var (name, lengthFt) in lengthsFtByParameterName)
        {
            var instanceParameter = RevitParameterReader.GetInstanceParameter(familyInstance, name);
            if (instanceParameter != null && !instanceParameter.IsReadOnly && instanceParameter.StorageType == StorageType.Double)
            {
                instanceParameter.Set(lengthFt);
            }

            // Type parameters are shared by all instances of the symbol, so this write also
            // changes every other instance of the same type.
            var typeParameter = RevitParameterReader.GetTypeParameter(familyInstance.Symbol, name);
            if (typeParameter != null && !typeParameter.IsReadOnly && typeParameter.StorageType == StorageType.Double)
            {
                typeParameter.Set(lengthFt);
            }
        }
    }

    /// <summary>
    /// ファミリシンボルを取得します。
    /// 見つからない場合は例外をスローします。
    /// </summary>
    private FamilySymbol GetFamilySymbol(UnitTypeEnum unitType)
    {
        // UnitTypeEnumをComponentShapeに変換
        var shape = ConvertUnitTypeToShape(unitType);

        // FamilySymbolLoaderを使用して実際のファミリシンボルを取得
        var familySymbol = FamilySymbolLoader.GetFamilySymbol(
            _document,
            _model,
            ComponentType.Unit,
            shape,
            _wiringSystem,
            _material,
            _ratedCurrent,
            _ratedVoltage);

        // The lookup uses the stored _model, ComponentType.Unit, the shape and the four stored
        // values, which are null if SetStructuralParameters was never called. A null result throws
        // with the model and the shape.
        return familySymbol ?? throw new UnitFamilySymbolNotFoundException(_model, shape);
    }

    /// <summary>
    /// ファミリインスタンスを作成します。
    /// </summary>
    /// <param name="familySymbol">ファミリシンボル。</param>
    /// <param name="position">配置位置。</param>
    /// <param name="length">押し出し長さ（Length2パラメータ）。</param>
    /// <returns>作成されたファミリインスタンス。</returns>
    private Autodesk.Revit.DB.FamilyInstance CreateFamilyInstance(
        FamilySymbol familySymbol,
        XYZ position,
        double length)
    {
        // The instance is placed as non-structural at the given point, before Length2 or any
        // rotation is applied.
        var familyInstance = _document.Create.NewFamilyInstance(position, familySymbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

        var lengthParameter = RevitParameterReader.GetInstanceParameter(familyInstance, "Length2");
        // If Length2 is missing, the length is silently skipped and the family's own default
        // extrusion stays.
        lengthParameter?.Set(length);
        // Regenerating before the check makes a geometry failure at this Length2 show up as a
        // missing element or an instance with no connectors.
        _document.Regenerate();

        // 生成後に要素が削除されていないか，コネクタが1つ以上あるかを検証する
        var createdElement = _document.GetElement(familyInstance.Id);
        if (createdElement == null || createdElement is not Autodesk.Revit.DB.FamilyInstance createdFamilyInstance ||
            !createdFamilyInstance.MEPModel.ConnectorManager.Connectors.Cast<Autodesk.Revit.DB.Connector>().Any())
        {
            // The message reports the length in mm; for example, 0.5 ft is shown as 152.4 mm.
            var lengthMm = length * MillimetresPerFoot;
            throw new InvalidOperationException(
                $"ファミリ「{familySymbol.Family.Name} : {familySymbol.Name}」の生成に失敗しました" +
                $"（Length2={lengthMm:F1}mmでの押し出し形状が作成できず、要素が削除されたか、コネクタが1つも生成されませんでした）。" +
                "ファミリエディタでこの長さにおけるジオメトリを確認してください。");
        }

        return familyInstance;
    }

    /// <summary>
    /// ファミリインスタンスからエンティティを作成します。
    /// </summary>
    /// <param name="familyInstance">ファミリインスタンス。</param>
    /// <param name="unitType">ユニット型の種類。</param>
    /// <param name="position">配置位置。</param>
    /// <param name="swapConnectors">trueの場合，プライマリ/セカンダリを入れ替える。</param>
    /// <returns>ルーティングユニットエンティティ。</returns>
    private RoutingUnitEntity CreateEntityFromFamilyInstance(
        Autodesk.Revit.DB.FamilyInstance familyInstance,
        UnitTypeEnum unitType,
        XYZ position,
        bool swapConnectors = false)
    {
        // 構造パラメータを取得
        var (wiringSystem, material, ratedCurrent) = GetConfiguredStructuralParameters();
        // Uses the stored wiring system, material and rated current, and throws
        // InvalidOperationException if SetStructuralParameters was not called first.
        return CreateEntityFromFamilyInstance(
            familyInstance,
            unitType,
            position,
            wiringSystem,
            material,
            ratedCurrent,
            swapConnectors);
    }

    /// <summary>
    /// ファミリインスタンスから構造パラメータを受け取ってエンティティを作成します。
    /// </summary>
    /// <param name="familyInstance">ファミリインスタンス。</param>
    /// <param name="unitType">分岐ユニットの型の種類（VZ / HZ / HL / VL等）。</param>
    /// <param name="position">配置位置（Revitワールド座標）。</param>
    /// <param name="wiringSystem">配線方式。</param>
    /// <param name="material">材質。</param>
    /// <param name="ratedCurrent">定格電流。</param>
    /// <param name="swapConnectors">プライマリ/セカンダリを入れ替える場合はtrue。</param>
    /// <returns>ユニットエンティティ。</returns>
    private RoutingUnitEntity CreateEntityFromFamilyInstance(
        Autodesk.Revit.DB.FamilyInstance familyInstance,
        UnitTypeEnum unitType,
        XYZ position,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        bool swapConnectors = false)
    {
        // Revitの主・副コネクタを取得
        var (primaryConnector, secondaryConnector) = GetPrimaryAndSecondaryRevitConnectors(familyInstance);

        // ドメインオブジェクトを作成
        var elementId = RevitTypeConverter.ToElementIdValueObject(familyInstance.Id);
        // The position is taken as passed in, not from the instance's location, so Create records
        // its placement point.
        var centerPosition = GeometryConverter.ToPositionValueObject(position);

        // swapConnectors=trueの場合，primaryConnectorとsecondaryConnectorを入れ替え
        var actualPrimaryConnector = swapConnectors ? secondaryConnector : primaryConnector;
        // Swapping exchanges which repository connector becomes the entity's primary and which its
        // secondary, matching AlignFamilyInstancePrimaryConnector's useSecondaryAsPrimary.
        var actualSecondaryConnector = swapConnectors ? primaryConnector : secondaryConnector;

        var primaryConnectorEntity = CreateConnectorEntityFromRevit(elementId, actualPrimaryConnector);
        var secondaryConnectorEntity = CreateConnectorEntityFromRevit(elementId, actualSecondaryConnector);

        // The model is read from the instance, so a symbol whose parameters report SHV produces an
        // SHV entity even if _model differs.
        var model = Infrastructure.StructuralComponent.ComponentModelReader.GetComponentModelFromFamilyInstance(familyInstance);
        var shape = ConvertUnitTypeToShape(unitType);
        var name = familyInstance.Symbol.Name;
        // The rated voltage always comes from the instance and throws if it is missing, while the
        // other three values come from the arguments.
        var ratedVoltage = GetRatedVoltage(familyInstance);

        // SHV-UNITかEBD/SST_UNITか（モデルで判定）
        if (model == ComponentModel.SHV)
        {
            // SHVユニットの場合は幅・高さとLengthパラメータを取得
            var width = GetRequiredWidthMm(familyInstance, "SHVユニット");
            // Width and height are required for SHV entities and throw with the label in the
            // message; the Length values are read in millimetres.
            var height = GetRequiredHeightMm(familyInstance, "SHVユニット");
            var length1 = RevitParameterReader.GetLengthParameterMm(familyInstance, "Length1");
            var length2 = RevitParameterReader.GetLengthParameterMm(familyInstance, "Length2");
            var length3 = RevitParameterReader.GetLengthParameterMm(familyInstance, "Length3");

            return new ShvRoutingUnitEntity(
                elementId, unitType, centerPosition,
                primaryConnectorEntity, secondaryConnectorEntity,
                shape, name,
                wiringSystem, material, ratedCurrent,
                width, height,
                length1,  // Length1
                length2,  // Length2
                length3,  // Length3
                ratedVoltage);
        }
        else
        {
            // EBD/SST_UNITの場合
            return new EbdSstRoutingUnitEntity(
                elementId, unitType, centerPosition,
                primaryConnectorEntity, secondaryConnectorEntity,
                model,
                shape,
                name,
                wiringSystem, material, ratedCurrent,
                ratedVoltage);
        }
    }

    /// <summary>
    /// componentLabel appears only in the exception text. A missing width throws instead of
    /// returning a default.
    /// </summary>
    private static double GetRequiredWidthMm(Autodesk.Revit.DB.FamilyInstance familyInstance, string componentLabel)
    {
        var width = BusductDimensionReader.GetWidthMm(familyInstance);
        if (width == null)
        {
            throw new InvalidOperationException($"{componentLabel}のタイプパラメータ「幅」が取得できません。");
        }

        return width.Value;
    }

    private static double GetRequiredHeightMm(Autodesk.Revit.DB.FamilyInstance familyInstance, string componentLabel)
    {
        // Same rule as GetRequiredWidthMm, but for the 高さ type parameter.
        var height = BusductDimensionReader.GetHeightMm(familyInstance);
        if (height == null)
        {
            throw new InvalidOperationException($"{componentLabel}のタイプパラメータ「高さ」が取得できません。");
        }

        return height.Value;
    }

    /// <summary>
    /// 保存された構造パラメータを取得します（保存されていない場合は例外をスローします）。
    /// </summary>
    /// <returns>構造パラメータのタプル。</returns>
    /// <exception cref="InvalidOperationException">構造パラメータが設定されていない場合。</exception>
    private (WiringSystemValueObject wiringSystem, MaterialValueObject material, RatedCurrentValueObject ratedCurrent) GetConfiguredStructuralParameters()
    {
        // Rated voltage is not checked here because entities read it from the instance through
        // GetRatedVoltage.
        var wiringSystem = _wiringSystem ?? throw new InvalidOperationException("配線方式が設定されていません。SetStructuralParametersを先に呼び出してください。");
        var material = _material ?? throw new InvalidOperationException("材質が設定されていません。SetStructuralParametersを先に呼び出してください。");
        var ratedCurrent = _ratedCurrent ?? throw new InvalidOperationException("定格電流が設定されていません。SetStructuralParametersを先に呼び出してください。");
        return (wiringSystem, material, ratedCurrent);
    }

    /// <summary>
    /// UnitTypeEnumをComponentShapeに変換します。
    /// </summary>
    /// <param name="unitType">ユニット型の種類。</param>
    /// <returns>構成部品形状。</returns>
    private static ComponentShape ConvertUnitTypeToShape(UnitTypeEnum unitType)
    {
        // Types with no matching case map to ComponentShape.Unknown, which ConvertShapeToUnitType
        // maps back to null.
        return unitType switch
        {
            UnitTypeEnum.VZ => ComponentShape.Vz,
            UnitTypeEnum.HZ => ComponentShape.Hz,
            UnitTypeEnum.HL => ComponentShape.Hl,
            UnitTypeEnum.VL => ComponentShape.Vl,
            UnitTypeEnum.VSU => ComponentShape.Vsu,
            UnitTypeEnum.HSU => ComponentShape.Hsu,
            UnitTypeEnum.VLD => ComponentShape.Vld,
            UnitTypeEnum.HLD => ComponentShape.Hld,
            UnitTypeEnum.HLVLUR => ComponentShape.HLVLUR,
            UnitTypeEnum.HLVLUL => ComponentShape.HLVLUL,
            UnitTypeEnum.HLVLR => ComponentShape.HLVLR,
            UnitTypeEnum.HLVLL => ComponentShape.HLVLL,
            _ => ComponentShape.Unknown
        };
    }

    /// <summary>
    /// Revitのコネクタからコネクタエンティティを作成します。
    /// </summary>
    /// <param name="ownerId">所有者ID（ファミリインスタンスのID）。</param>
    /// <param name="revitConnector">Revitのコネクタ。</param>
    /// <returns>コネクタエンティティ。</returns>
    private static ObteRo.Domain.Connector.ConnectorEntity CreateConnectorEntityFromRevit(
        ElementIdValueObject ownerId,
        Autodesk.Revit.DB.Connector revitConnector)
    {
        // The origin gives the position, BasisZ gives the connector direction and BasisX gives the
        // mount direction, all converted to domain value objects.
        var position = GeometryConverter.ToPositionValueObject(revitConnector.Origin);
        var direction = GeometryConverter.ToDirectionValueObject(revitConnector.CoordinateSystem.BasisZ);
        var mountDirection = GeometryConverter.ToDirectionValueObject(revitConnector.CoordinateSystem.BasisX);

        return new ObteRo.Domain.Connector.ConnectorEntity(
            ownerId,
            revitConnector.Id,
            position,
            direction,
            mountDirection);
    }

    /// <summary>
    /// ファミリインスタンスのRevitコネクタ（primaryConnector, secondaryConnector）をそのまま返します。
    /// _connectorRepositoryのドメイン→Revit変換ロジックを使用します。
    /// </summary>
    /// <param name="familyInstance">ファミリインスタンス。</param>
    /// <returns>(primaryConnector, secondaryConnector)。</returns>
    private (Autodesk.Revit.DB.Connector primaryConnector, Autodesk.Revit.DB.Connector secondaryConnector) GetPrimaryAndSecondaryRevitConnectors(
        Autodesk.Revit.DB.FamilyInstance familyInstance)
    {
        // The connector repository decides which connector is primary, by its own rules rather
        // than the family's IsPrimary flags used in GetConnectorsByPrimarySelection.
        var id = RevitTypeConverter.ToElementIdValueObject(familyInstance.Id);
        var connectors = _connectorRepository.GetPrimaryAndSecondaryConnectors(id);
        // A missing pair, or either connector failing to resolve back to a Revit connector, throws
        // instead of returning null.
        if (connectors == null)
        {
            throw new InvalidOperationException("コネクタが見つかりませんでした。");
        }

        var (primaryEntity, secondaryEntity) = connectors.Value;

        // エンティティからRevitのコネクタを取得
        var primary = _connectorRepository.GetRevitConnectorFromEntity(primaryEntity)
            ?? throw new InvalidOperationException("主コネクタが見つかりませんでした。");
        var secondary = _connectorRepository.GetRevitConnectorFromEntity(secondaryEntity)
            ?? throw new InvalidOperationException("副コネクタが見つかりませんでした。");

        return (primary, secondary);
    }

    /// <summary>
    /// FamilyInstanceの指定コネクタをターゲット座標へ合わせます。
    /// </summary>
    private void AlignFamilyInstancePrimaryConnector(
        Autodesk.Revit.DB.FamilyInstance familyInstance,
        XYZ targetPrimaryOrigin,
        bool useSecondaryAsPrimary)
    {
        ArgumentNullException.ThrowIfNull(familyInstance);
        ArgumentNullException.ThrowIfNull(targetPrimaryOrigin);

        var (originalPrimary, originalSecondary) = GetPrimaryAndSecondaryRevitConnectors(familyInstance);
        var supplyConnector = useSecondaryAsPrimary ? originalSecondary : originalPrimary;

        // Example: a target at (10,0,0) and a supply connector at (9.5,0,0) give a move of
        // (0.5,0,0) in feet.
        var translationVector = targetPrimaryOrigin - supplyConnector.Origin;
        var translationLength = translationVector.GetLength();
        // 1e-6 ft is far below modelling precision, so a connector already in place causes no move
        // and no regeneration.
        const double matchTolerance = 1e-6;
        if (translationLength <= matchTolerance)
        {
            return;
        }

        // The whole element is translated without rotation, and Regenerate updates the connector
        // origins read afterwards.
        ElementTransformUtils.MoveElement(_document, familyInstance.Id, translationVector);
        _document.Regenerate();
    }

    /// <summary>
    /// ファミリインスタンスから定格電圧を取得します。
    /// </summary>
    private static RatedVoltageValueObject GetRatedVoltage(Autodesk.Revit.DB.FamilyInstance familyInstance)
    {
        // Every entity built in this class requires a rated voltage on the instance; a missing one
        // throws InvalidOperationException.
        return RatedVoltageReader.GetRatedVoltageFromFamilyInstance(familyInstance)
            ?? throw new InvalidOperationException("定格電圧パラメータが取得できません。");
    }
}
