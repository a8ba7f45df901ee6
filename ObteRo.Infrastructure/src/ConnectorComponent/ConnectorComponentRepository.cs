/*
 * Turns the Revit family instances of a busduct run into domain joint and tap-off unit entities,
 * and deletes such elements from the same document. A walk starts at a duct and picks its primary
 * or non-primary connector by direction. It crosses the joint through AllRefs to the neighbouring
 * part, keeps that part only if it is a joiner or unit, and builds an entity whose primary
 * connector faces upstream. It then continues from that entity's far connector to the next
 * busduct, repeating until something other than a joiner, unit or busduct is met. Building an
 * entity reads many family parameters: some missing values make the part count as absent, while
 * others throw.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Unit;
using ObteRo.Infrastructure.Geometry;
using ObteRo.Infrastructure.Instance;
using ObteRo.Infrastructure.StructuralComponent;
using ConnectorEntity = ObteRo.Domain.Connector.ConnectorEntity;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using IConnectorComponentRepository = ObteRo.Domain.ConnectorComponent.IConnectorComponentRepository;
using IDuctEntity = ObteRo.Domain.Busduct.IDuctEntity;
using RoutingJoinerEntity = ObteRo.Domain.Joiner.RoutingJoinerEntity;
using ConnectorComponentEntityBase = ObteRo.Domain.ConnectorComponent.ConnectorComponentEntityBase;

namespace ObteRo.Infrastructure.ConnectorComponent;
using Connector = Autodesk.Revit.DB.Connector;

/// <summary>
/// Repository over one Revit document. Its only state is that document, so instances hold no cache
/// and every call re-reads the model.
/// </summary>
public class ConnectorComponentRepository : IConnectorComponentRepository
{
    /// <summary>
    /// Every entity id is turned back into an ElementId and resolved here, so entities passed in
    /// must have been read from this same document.
    /// </summary>
    protected Document Doc { get; }

    /// <summary>
    /// The null check makes every later Doc access safe to assume in the methods below.
    /// </summary>
    public ConnectorComponentRepository(Document doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        Doc = doc;
    }

    /// <summary>
    /// Gives the single joint or unit attached at one end of the duct, or null when that end is
    /// free, meets something that is not a joiner or unit, or the part cannot be built into an
    /// entity.
    /// </summary>
    public ConnectorComponentEntityBase? GetFirstConnectedComponent(IDuctEntity duct, bool isUpstream)
    {
        ArgumentNullException.ThrowIfNull(duct);

        // Returns null when the id does not resolve to a family instance, for example after the
        // duct has been deleted.
        var ductInstance = Doc.GetElement(new ElementId(duct.Id.Value)) as FamilyInstance;
        if (ductInstance == null) return null;

        // For upstream this is the duct's primary connector; the same flag is passed on so the
        // component comes back already oriented with PrimaryConnector upstream.
        var sourceConnector = GetSourceConnector(ductInstance, isUpstream);
        if (sourceConnector == null) return null;

        return GetConnectedComponent(sourceConnector, isUpstream);
    }

    /// <summary>
    /// Collects components nearest-first along the run in one direction; the ducts passed through
    /// are crossed but never added to the result, and an empty list can mean either no attached
    /// component or a looped run.
    /// </summary>
    public IReadOnlyList<ConnectorComponentEntityBase> GetAllConnectedComponents(IDuctEntity duct, bool isUpstream)
    {
        ArgumentNullException.ThrowIfNull(duct);

        var components = new List<ConnectorComponentEntityBase>();
        // The first component is found from the duct itself. Each later one is found by crossing
        // component, then duct, then that duct's next connector.
        ConnectorComponentEntityBase? currentComponent = GetFirstConnectedComponent(duct, isUpstream);

        while (currentComponent != null)
        {
            components.Add(currentComponent);

            // Each break below ends the walk quietly and keeps what was gathered, unlike the loop
            // case further down, which discards everything.
            var nextConnector = GetNextConnector(currentComponent, isUpstream);
            if (nextConnector == null) break;

            var connectedDuct = GetConnectedDuctFromConnector(nextConnector);
            if (connectedDuct == null) break;

            // The next duct's connector is picked by the same primary flag as the first duct. If
            // that connector is the one touching the component just left, GetConnectedComponent
            // finds that component again and the duplicate check below ends the walk with the
            // error dialog.
            var connectorOfDuct = GetSourceConnector(connectedDuct, isUpstream);
            if (connectorOfDuct == null) break;

            currentComponent = GetConnectedComponent(connectorOfDuct, isUpstream);
            // A component already in the list means the run loops back on itself; without this
            // check the walk would never end. The whole result is discarded and an error dialog
            // shown rather than returning a partial chain.
            if (currentComponent != null && components.Any(c => c.Id.Value == currentComponent.Id.Value))
            {
                // The dialog is raised from inside the repository, so a caller receives only the
                // empty list and cannot tell this case from a duct with nothing attached.
                TaskDialog.Show("エラー", "系統が不正な接続方法になっています。");
                return Array.Empty<ConnectorComponentEntityBase>();
            }
        }

        return components;
    }

    /// <summary>
    /// Walks from the upstream duct toward the downstream one and returns the components crossed in
    /// order. Passing the same duct twice makes the loop condition false at once, so the result is
    /// empty.
    /// </summary>
    public IReadOnlyList<ConnectorComponentEntityBase> GetComponentsBetween(
        IDuctEntity upstreamDuct,
        IDuctEntity downstreamDuct)
    {
        ArgumentNullException.ThrowIfNull(upstreamDuct);
        ArgumentNullException.ThrowIfNull(downstreamDuct);

        var components = new List<ConnectorComponentEntityBase>();

        // An upstream id that no longer resolves gives an empty list rather than an exception; the
        // downstream id is never resolved, only compared.
        var upstreamInstance = Doc.GetElement(new ElementId(upstreamDuct.Id.Value)) as FamilyInstance;
        if (upstreamInstance == null) return components;

        var downstreamId = new ElementId(downstreamDuct.Id.Value);
        FamilyInstance? currentInstance = upstreamInstance;

        // This walks downstream only. If the downstream duct is never reached, the loop stops at
        // the first break in the chain, or at the first duct reached a second time, and returns
        // the parts found so far, so a caller cannot tell a full path from a partial one by the
        // result alone.
        var visitedIds = new HashSet<ElementId>();
        while (currentInstance is not null && currentInstance.Id != downstreamId)
        {
            // Tracks ducts rather than components, so a run that cycles back to an already visited
            // duct stops here without a dialog, unlike GetAllConnectedComponents.
            if (!visitedIds.Add(currentInstance.Id)) break;

            // This passes false to take the downstream (non-primary) connector of the current
            // duct, because the walk moves away from the upstream duct.
            var sourceConnector = GetSourceConnector(currentInstance, false);
            if (sourceConnector == null) break;

            // With false the returned entity has PrimaryConnector on the current duct's side, so
            // the GetNextConnector call below takes its SecondaryConnector, the side away from the
            // current duct.
            var connectedComponent = GetConnectedComponent(sourceConnector, false);
            if (connectedComponent == null) break;

            components.Add(connectedComponent);

            var nextConnector = GetNextConnector(connectedComponent, false);
            if (nextConnector == null) break;

            // A null here, meaning a non-busduct neighbour or a free end, ends the loop through
            // the while condition.
            currentInstance = GetConnectedDuctFromConnector(nextConnector);
        }

        return components;
    }

    /// <summary>
    /// Removes the component's element by id; the entity object itself is left unchanged for the
    /// caller.
    /// </summary>
    public void Delete(ConnectorComponentEntityBase component)
    {
        ArgumentNullException.ThrowIfNull(component);

        // Deleting an id that no longer resolves to an element does nothing. Doc.Delete also needs
        // an open transaction on the caller's side.
        var element = Doc.GetElement(new ElementId(component.Id.Value));
        if (element != null)
        {
            Doc.Delete(element.Id);
        }
    }

    /// <summary>
    /// Same pattern as Delete, applied to a duct's element.
    /// </summary>
    public void DeleteDuct(IDuctEntity duct)
    {
        ArgumentNullException.ThrowIfNull(duct);

        var element = Doc.GetElement(new ElementId(duct.Id.Value));
        if (element != null)
        {
            Doc.Delete(element.Id);
        }
    }

    /// <summary>
    /// Connector.Id でコネクタを取得
    /// </summary>
    private static Connector? GetConnectorById(FamilyInstance familyInstance, int connectorId)
    {
        // MEPModel is null for families without MEP data, so such instances have no connectors to
        // search. Unlike the other lookups, PB connectors are not filtered here, because the id
        // was taken from a connector that was already filtered.
        var connectorManager = familyInstance.MEPModel?.ConnectorManager;
        if (connectorManager == null) return null;

        var connectors = connectorManager.Connectors;
        if (connectors == null) return null;

        return connectors.Cast<Connector>()
            .FirstOrDefault(c => c.Id == connectorId);
    }

    /// <summary>
    /// BD用コネクタ取得（isUpstream基準）
    /// </summary>
    private static Connector? GetSourceConnector(FamilyInstance familyInstance, bool isUpstream)
    {
        // Returns null for instances without MEP data, which makes the duct unusable as a starting
        // point and ends any walk there.
        var connectorManager = familyInstance.MEPModel?.ConnectorManager;
        if (connectorManager == null) return null;

        var connectors = connectorManager.Connectors;
        if (connectors == null) return null;

        var connectorList = new List<Connector>();
        // Connectors described as "PB" are left out everywhere in this class, so they never count
        // as a path along the run.
        connectorList.AddRange(connectors.Cast<Connector>().Where(c => c.Description != "PB"));

        // With fewer than two usable connectors there is no primary/secondary choice to make, so
        // the only connector (or null when there are none) is returned whatever the direction.
        if (connectorList.Count < 2)
        {
            // Example: a duct with exactly one non-PB connector returns that connector for both
            // directions, so upstream and downstream searches start from the same end.
            return connectorList.FirstOrDefault();
        }

        // Upstream uses the primary connector and downstream the non-primary one. If two or more
        // connectors share the wanted primary flag, the first in enumeration order wins.
        return connectorList.FirstOrDefault(c =>
            isUpstream ? c.GetMEPConnectorInfo().IsPrimary : !c.GetMEPConnectorInfo().IsPrimary);
    }

    /// <summary>
    /// コネクタから接続パーツを検索
    /// </summary>
    private ConnectorComponentEntityBase? GetConnectedComponent(
        Connector sourceConnector,
        bool isUpstream)
    {
        // Checking IsConnected first avoids reading AllRefs of a free connector and makes an open
        // end give null.
        if (!sourceConnector.IsConnected) return null;

        // AllRefs also holds the source connector's own element, so refs owned by the same element
        // are skipped to find the other side of the joint.
        var connectedConnector = sourceConnector.AllRefs
            ?.Cast<Connector>()
            .FirstOrDefault(c => c.Owner.Id != sourceConnector.Owner.Id && c.Description != "PB");

        if (connectedConnector == null) return null;

        // The owner may be an element that is not a family instance; such a neighbour counts as no
        // component.
        var connectedInstance = connectedConnector.Owner as FamilyInstance;
        if (connectedInstance == null) return null;

        var componentType = ComponentTypeReader.GetComponentTypeFromFamilyInstance(connectedInstance);
        // Only joints and tap-off units become components; a duct-to-duct connection or any other
        // family type ends the walk here.
        if (componentType != ComponentType.Joiner && componentType != ComponentType.Unit)
            return null;

        // Example: walking downstream from duct A, whose connector a2 meets joiner J at j1. The
        // other usable connector of J is j2, so the entity gets Primary j1, facing A upstream, and
        // Secondary j2. Walking upstream into the same joint reverses the arguments and gives the
        // same orientation.
        var connectorOfComponent = GetOtherConnector(connectedInstance, connectedConnector);
        // The component's own connector facing away from the source becomes its primary when
        // walking upstream and its secondary when walking downstream, so PrimaryConnector always
        // points upstream and SecondaryConnector downstream whichever way the search ran.
        // GetNextConnector depends on this orientation.
        return CreateConnectorComponent(connectedInstance, 
            isUpstream ? connectorOfComponent : connectedConnector,
            isUpstream ? connectedConnector : connectorOfComponent);
    }

    /// <summary>
    /// 指定コネクタ以外の接続可能コネクタを取得
    /// </summary>
    private static Connector? GetOtherConnector(FamilyInstance familyInstance, Connector excludeConnector)
    {
        // Takes the first non-PB connector whose id differs from the excluded one, in enumeration
        // order; with three or more usable connectors the one returned depends on that order. It
        // returns null when the part has no second usable connector.
        var connectorManager = familyInstance.MEPModel?.ConnectorManager;
        if (connectorManager == null) return null;

        var connectors = connectorManager.Connectors;
        if (connectors == null) return null;

        return connectors
            .Cast<Connector>()
            .FirstOrDefault(c => c.Id != excludeConnector.Id && c.Description != "PB");
    }

    /// <summary>
    /// 部材の次のダクト側コネクタを取得
    /// </summary>
    private Connector? GetNextConnector(ConnectorComponentEntityBase component, bool isUpstream)
    {
        // A component whose element has been deleted since it was read gives null, which ends any
        // walk at that point.
        var componentInstance = Doc.GetElement(new ElementId(component.Id.Value)) as FamilyInstance;
        if (componentInstance == null) return null;

        // Upstream continues from the primary connector and downstream from the secondary one;
        // this matches the orientation set when the component was created.
        var connectorEntity = isUpstream ? component.PrimaryConnector : component.SecondaryConnector;
        // ConnectorEntity.Index holds the Revit Connector.Id stored by CreateConnectorEntity, so
        // it is looked up by id rather than by position in the set.
        return GetConnectorById(componentInstance, connectorEntity.Index);
    }

    /// <summary>
    /// コネクタから接続先のダクトを取得
    /// </summary>
    private static FamilyInstance? GetConnectedDuctFromConnector(Connector connector)
    {
        // AllRefs may be null, and the null-conditional chain then leaves connectedConnector null;
        // the same-owner and PB filters mirror GetConnectedComponent.
        var connectedConnector = connector.AllRefs
            ?.Cast<Connector>()
            .FirstOrDefault(c => c.Owner.Id != connector.Owner.Id && c.Description != "PB");

        // A non-family-instance owner gives null, so only busduct family instances let a walk
        // continue.
        var ductInstance = connectedConnector?.Owner as FamilyInstance;
        if (ductInstance == null) return null;
        // A component whose far side meets anything other than a busduct (another joint, a unit,
        // equipment) ends the walk.
        if (ComponentTypeReader.GetComponentTypeFromFamilyInstance(ductInstance) != ComponentType.Busduct)
            return null;

        return ductInstance;
    }

    /// <summary>
    /// Builds the joiner or unit entity for one part. It returns null when a connector is missing,
    /// when wiring system, material or rated current cannot be read, or when the shape has no arm
    /// in the switch. It throws when rated voltage is missing, when the TF arm meets a model other
    /// than SHV, EBD or SST, or when an SHV branch cannot read width or height.
    /// </summary>
    private static ConnectorComponentEntityBase? CreateConnectorComponent(
        FamilyInstance familyInstance,
        Connector? primaryConnector,
        Connector? secondaryConnector)
    {
        // When GetOtherConnector finds no second usable connector, the part cannot be oriented,
        // and the connection is treated as having no component.
        if (primaryConnector == null || secondaryConnector == null)
            return null;

        // The location is only used for the entity's position; any other location kind falls back
        // to the origin.
        var location = familyInstance.Location as LocationPoint;
        // Instances without a point location fall back to the origin rather than failing.
        var position = location?.Point ?? XYZ.Zero;

        // 分類判定（最初に判定）
        var shape = ComponentShapeReader.GetComponentShapeFromFamilyInstance(familyInstance);

        // The same id is stored on the component and on both of its connector entities, which is
        // how a connector entity records its owner.
        var elementId = new ElementIdValueObject(familyInstance.Id.Value);
        var primaryEntity = CreateConnectorEntity(elementId, primaryConnector);
        var secondaryEntity = CreateConnectorEntity(elementId, secondaryConnector);
        var positionValue = GeometryConverter.ToPositionValueObject(position);
        var model = ComponentModelReader.GetComponentModelFromFamilyInstance(familyInstance);
        var wiringSystem = WiringSystemReader.GetWiringSystemFromFamilyInstance(familyInstance);
        var material = BusductMaterialReader.GetMaterialFromFamilyInstance(familyInstance);
        var ratedCurrent = RatedCurrentReader.GetRatedCurrentFromFamilyInstance(familyInstance);
        var ratedVoltage = RatedVoltageReader.GetRatedVoltageFromFamilyInstance(familyInstance);
        // All readers above run before the required checks, so a part that later returns null has
        // still had every parameter read.
        var typeName = familyInstance.Symbol.Name;
        
        // 必須パラメータのチェック
        if (wiringSystem == null || material == null || ratedCurrent == null)
        {
            // Returning null here ends a walk at this part as if no component were attached,
            // without any message.
            return null;
        }

        // Unlike the three checks above, a missing voltage throws, and the exception leaves the
        // public methods uncaught.
        if (ratedVoltage == null)
            throw new InvalidOperationException("定格電圧パラメータが取得できません。");
        
        // 部材の種類ごとに継手または取り出しユニットのインスタンスを作成
        return shape switch
        {
            // 継手
            ComponentShape.EbdToSstRoutingJoiner =>
                new EbdSstRoutingJoinerEntity(
                    elementId,
                    JoinerTypeEnum.EbdToSstRoutingJoiner,
                    positionValue, primaryEntity, secondaryEntity, model, shape, typeName, wiringSystem,
                    material, ratedCurrent, ratedVoltage),

            ComponentShape.SstToEbdRoutingJoiner =>
                new EbdSstRoutingJoinerEntity(
                    elementId,
                    JoinerTypeEnum.SstToEbdRoutingJoiner,
                    positionValue, primaryEntity, secondaryEntity, model, shape, typeName, wiringSystem,
                    material, ratedCurrent, ratedVoltage),

            ComponentShape.SstToSstRoutingJoiner =>
                new EbdSstRoutingJoinerEntity(
                    elementId,
                    JoinerTypeEnum.SstToSstRoutingJoiner,
                    positionValue, primaryEntity, secondaryEntity, model, shape, typeName, wiringSystem,
                    material, ratedCurrent, ratedVoltage),

            ComponentShape.ShvToEbdRoutingJoiner =>
                CreateShvJoinerEntity(elementId, JoinerTypeEnum.SstToEbdRoutingJoiner, positionValue,
                    primaryEntity, secondaryEntity, shape, typeName, wiringSystem, material,
                    ratedCurrent, ratedVoltage, familyInstance),

            ComponentShape.ShvToSstRoutingJoiner =>
                CreateShvJoinerEntity(elementId, JoinerTypeEnum.SstToSstRoutingJoiner, positionValue,
                    primaryEntity, secondaryEntity, shape, typeName, wiringSystem, material,
                    ratedCurrent, ratedVoltage, familyInstance),

            ComponentShape.ShvToShvRoutingJoiner =>
                CreateShvJoinerEntity(elementId, JoinerTypeEnum.ShvToShvRoutingJoiner, positionValue,
                    primaryEntity, secondaryEntity, shape, typeName, wiringSystem, material,
                    ratedCurrent, ratedVoltage, familyInstance),

            ComponentShape.TF =>
                CreateTfJoinerEntity(
                    elementId,
                    positionValue,
                    primaryEntity,
                    secondaryEntity,
                    model,
                    typeName,
                    wiringSystem,
                    material,
                    ratedCurrent,
                    ratedVoltage,
                    () => CreateShvJoinerEntity(elementId, JoinerTypeEnum.TF, positionValue,
                        primaryEntity, secondaryEntity, shape, typeName, wiringSystem, material,
                        ratedCurrent, ratedVoltage, familyInstance)),

            // 実モデルの継手（SHV以外はEBD/SSTとして扱う）
            ComponentShape.HLJ or ComponentShape.VLJ or ComponentShape.PJ or ComponentShape.JOINT
                or ComponentShape.HL or ComponentShape.VL =>
                model == ComponentModel.SHV
                    ? CreateShvJoinerEntity(elementId, ToJoinerType(shape), positionValue,
                        primaryEntity, secondaryEntity, shape, typeName, wiringSystem, material,
                        ratedCurrent, ratedVoltage, familyInstance)
                    : new EbdSstRoutingJoinerEntity(elementId, ToJoinerType(shape), positionValue,
                        primaryEntity, secondaryEntity, model, shape, typeName, wiringSystem,
                        material, ratedCurrent, ratedVoltage),

            // 実モデルのユニット（SHV以外はEBD/SSTとして扱う）
            ComponentShape.HZU or ComponentShape.VZU or ComponentShape.HLVLUL or ComponentShape.HLVLUR
                or ComponentShape.HZ or ComponentShape.VZ or ComponentShape.HLVLL or ComponentShape.HLVLR =>
                model == ComponentModel.SHV
                    ? CreateShvUnitEntity(elementId, ToUnitType(shape), positionValue,
                        primaryEntity, secondaryEntity, shape, typeName, wiringSystem, material,
                        ratedCurrent, ratedVoltage, familyInstance)
                    : new EbdSstRoutingUnitEntity(elementId, ToUnitType(shape), positionValue,
                        primaryEntity, secondaryEntity, model, shape, typeName, wiringSystem,
                        material, ratedCurrent, ratedVoltage),

            // ユニット（取り出しユニット・継手含む）
            ComponentShape.EbdToSstRoutingUnit =>
                new EbdSstRoutingUnitEntity(
                    elementId, UnitTypeEnum.EbdToSstRoutingUnit,
                    positionValue, primaryEntity, secondaryEntity, model, shape, typeName, wiringSystem,
                    material, ratedCurrent, ratedVoltage),

            ComponentShape.SstToEbdRoutingUnit =>
                new EbdSstRoutingUnitEntity(
                    elementId, UnitTypeEnum.SstToEbdRoutingUnit,
                    positionValue, primaryEntity, secondaryEntity, model, shape, typeName, wiringSystem,
                    material, ratedCurrent, ratedVoltage),

            ComponentShape.SstToSstRoutingUnit =>
                new EbdSstRoutingUnitEntity(
                    elementId, UnitTypeEnum.SstToSstRoutingUnit,
                    positionValue, primaryEntity, secondaryEntity, model, shape, typeName, wiringSystem,
                    material, ratedCurrent, ratedVoltage),

            ComponentShape.SstRoutingUnit =>
                new EbdSstRoutingUnitEntity(
                    elementId, UnitTypeEnum.SstRoutingUnit,
                    positionValue, primaryEntity, secondaryEntity, model, shape, typeName, wiringSystem,
                    material, ratedCurrent, ratedVoltage),

            ComponentShape.ShvToSstRoutingUnit =>
                CreateShvUnitEntity(elementId, UnitTypeEnum.ShvToSstRoutingUnit, positionValue,
                    primaryEntity, secondaryEntity, shape, typeName, wiringSystem, material,
                    ratedCurrent, ratedVoltage, familyInstance),

            ComponentShape.ShvToEbdRoutingUnit =>
                CreateShvUnitEntity(elementId, UnitTypeEnum.ShvToEbdRoutingUnit, positionValue,
                    primaryEntity, secondaryEntity, shape, typeName, wiringSystem, material,
                    ratedCurrent, ratedVoltage, familyInstance),

            ComponentShape.ShvToShvRoutingUnit =>
                CreateShvUnitEntity(elementId, UnitTypeEnum.ShvToShvRoutingUnit, positionValue,
                    primaryEntity, secondaryEntity, shape, typeName, wiringSystem, material,
                    ratedCurrent, ratedVoltage, familyInstance),

            ComponentShape.ShvRoutingUnit =>
                CreateShvUnitEntity(elementId, UnitTypeEnum.ShvRoutingUnit, positionValue,
                    primaryEntity, secondaryEntity, shape, typeName, wiringSystem, material,
                    ratedCurrent, ratedVoltage, familyInstance),

            _ => null
        };
    }

    /// <summary>
    /// Only the joint arm calls this, so the default catches JOINT alone. Example: HL maps to HLJ,
    /// VL to VLJ, PJ to PJ and JOINT to Joint.
    /// </summary>
    private static JoinerTypeEnum ToJoinerType(ComponentShape shape) => shape switch
    {
        ComponentShape.HLJ or ComponentShape.HL => JoinerTypeEnum.HLJ,
        ComponentShape.VLJ or ComponentShape.VL => JoinerTypeEnum.VLJ,
        ComponentShape.PJ => JoinerTypeEnum.PJ,
        _ => JoinerTypeEnum.Joint
    };

    /// <summary>
    /// Only the unit arm calls this, and HLVLUR is the only shape there without its own arm, so it
    /// is the one that falls through to the default.
    /// </summary>
    private static UnitTypeEnum ToUnitType(ComponentShape shape) => shape switch
    {
        ComponentShape.HZU => UnitTypeEnum.HZU,
        ComponentShape.VZU => UnitTypeEnum.VZU,
        ComponentShape.HLVLUL => UnitTypeEnum.HLVLUL,
        ComponentShape.HZ => UnitTypeEnum.HZ,
        ComponentShape.VZ => UnitTypeEnum.VZ,
        ComponentShape.HLVLL => UnitTypeEnum.HLVLL,
        ComponentShape.HLVLR => UnitTypeEnum.HLVLR,
        _ => UnitTypeEnum.HLVLUR
    };

    /// <summary>
    /// TF継手を適切な継手タイプで作成
    /// </summary>
    internal static RoutingJoinerEntity CreateTfJoinerEntity(
        ElementIdValueObject elementId,
        PositionValueObject position,
        ConnectorEntity primaryEntity,
        ConnectorEntity secondaryEntity,
        ComponentModel model,
        string typeName,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage,
        Func<ShvRoutingJoinerEntity> createShvEntity)
    {
        // Picks the TF joiner entity by model. The SHV entity comes from the passed factory, so
        // width and height are read only for SHV, and a read failure can only throw in that case.
        // EBD and SST build a plain joiner entity, and any other model throws with the model named
        // in the message.
        ArgumentNullException.ThrowIfNull(elementId);
        ArgumentNullException.ThrowIfNull(position);
        ArgumentNullException.ThrowIfNull(primaryEntity);
        ArgumentNullException.ThrowIfNull(secondaryEntity);
        ArgumentNullException.ThrowIfNull(typeName);
        ArgumentNullException.ThrowIfNull(wiringSystem);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(ratedCurrent);
        ArgumentNullException.ThrowIfNull(ratedVoltage);
        // The model is not checked because it is an enum value and cannot be null.
        ArgumentNullException.ThrowIfNull(createShvEntity);
        // 型式をRoutingJoinerEntityに変換
        return model switch
        {
            ComponentModel.SHV => createShvEntity(),
            ComponentModel.EBD or ComponentModel.SST =>
                new EbdSstRoutingJoinerEntity(elementId, JoinerTypeEnum.TF, position,
                    primaryEntity, secondaryEntity, model, ComponentShape.TF, typeName,
                    wiringSystem, material, ratedCurrent, ratedVoltage),
            _ => throw new InvalidOperationException($"TF継手に対応していない型式です: {model}")
        };
    }

    /// <summary>
    /// SHV継手エンティティを作成
    /// </summary>
    private static ShvRoutingJoinerEntity CreateShvJoinerEntity(
        ElementIdValueObject elementId,
        JoinerTypeEnum joinerType,
        PositionValueObject position,
        ConnectorEntity primaryEntity,
        ConnectorEntity secondaryEntity,
        ComponentShape shape,
        string typeName,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage,
        FamilyInstance familyInstance)
    {
        // SHVジョイナ
        var width = GetRequiredWidthMm(familyInstance, "SHVジョイナ");
        // Width and height must be present and throw with the given label in the message; width is
        // read first, so a part missing both reports only the width. The three length parameters
        // are passed on as returned by RevitParameterReader.
        var height = GetRequiredHeightMm(familyInstance, "SHVジョイナ");
        var dimension1 = RevitParameterReader.GetLengthParameterMm(familyInstance, "Length1");
        var dimension2 = RevitParameterReader.GetLengthParameterMm(familyInstance, "Length2");
        var dimension3 = RevitParameterReader.GetLengthParameterMm(familyInstance, "Length3");
        // Rated voltage is the last constructor argument here, after the dimensions, unlike the
        // EBD/SST constructors where it follows rated current.
        return new ShvRoutingJoinerEntity(
            elementId, joinerType, position, primaryEntity, secondaryEntity, shape, typeName,
            wiringSystem, material, ratedCurrent, width, height,
            dimension1, dimension2, dimension3, ratedVoltage);
    }

    /// <summary>
    ///  SHV部材エンティティを作成
    /// </summary>
    private static ShvRoutingUnitEntity CreateShvUnitEntity(
            ElementIdValueObject elementId,
            UnitTypeEnum unitType,
            PositionValueObject position,
            ConnectorEntity primaryEntity,
            ConnectorEntity secondaryEntity,
            ComponentShape shape,
            string typeName,
            WiringSystemValueObject wiringSystem,
            MaterialValueObject material,
            RatedCurrentValueObject ratedCurrent,
            RatedVoltageValueObject ratedVoltage,
            FamilyInstance familyInstance)
    {
        // 取り出しユニット
        var width = GetRequiredWidthMm(familyInstance, "SHVユニット");
        // Same reads as the SHV joiner builder, with a unit label in the error messages.
        var height = GetRequiredHeightMm(familyInstance, "SHVユニット");
        var dimension1 = RevitParameterReader.GetLengthParameterMm(familyInstance, "Length1");
        var dimension2 = RevitParameterReader.GetLengthParameterMm(familyInstance, "Length2");
        var dimension3 = RevitParameterReader.GetLengthParameterMm(familyInstance, "Length3");
        return new ShvRoutingUnitEntity(
            elementId, unitType, position, primaryEntity, secondaryEntity, shape, typeName,
            wiringSystem, material, ratedCurrent,
            width, height, dimension1, dimension2, dimension3, ratedVoltage);
    }

    /// <summary>
    /// Turns a missing width into an exception naming the part label, so SHV entities are never
    /// built without a width.
    /// </summary>
    private static double GetRequiredWidthMm(FamilyInstance familyInstance, string componentLabel)
    {
       return BusductDimensionReader.GetWidthMm(familyInstance)
           ?? throw new InvalidOperationException(
               $"{componentLabel}のタイプパラメータ「幅」が取得できません。");
    }

    /// <summary>
    /// Counterpart of GetRequiredWidthMm for height, with the same label-based message.
    /// </summary>
    private static double GetRequiredHeightMm(FamilyInstance familyInstance, string componentLabel)
    {
        return BusductDimensionReader.GetHeightMm(familyInstance)
            ?? throw new InvalidOperationException(
                $"{componentLabel}のタイプパラメータ「高さ」が取得できません。");
    }

    private static ConnectorEntity CreateConnectorEntity(ElementIdValueObject ownerId, Connector connector)
    {
        // The Revit connector id is stored as the entity's index, which GetNextConnector later
        // uses to find the same connector again. Then come the origin and the Z and X axes of the
        // connector's coordinate system, in that order.
        return new ConnectorEntity(
            ownerId,
            connector.Id,
            GeometryConverter.ToPositionValueObject(connector.Origin),
            GeometryConverter.ToDirectionValueObject(connector.CoordinateSystem.BasisZ),
            GeometryConverter.ToDirectionValueObject(connector.CoordinateSystem.BasisX)
        );
    }
}
