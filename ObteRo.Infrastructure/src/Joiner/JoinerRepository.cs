/*
 * Places, rotates, deletes and looks up busduct joiner family instances in a Revit document, and
 * turns each into a domain joiner entity. The settings stored by SetStructuralParameters choose
 * the family symbol in Create, and wiring, material and current must be set before Create runs.
 * Every path that builds an entity goes through CreateEntityFromFamilyInstance. It reads the
 * connector pair through the connector repository and returns an SHV or an EBD/SST entity,
 * depending on the model read from the instance. A list keyed by element id acts as a cache:
 * Create, Rotate and ExtendArm store their result, Delete removes it, and the Find methods check
 * it before reading the document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Unit;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.Geometry;
using ObteRo.Infrastructure.Instance;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Domain.Geometry;

namespace ObteRo.Infrastructure.Joiner
{
    /// <summary>
    /// ジョイナアクセスの実装（Revit API使用）。
    /// 具体型に対する型判定・値取得・FamilyInstance生成はこのクラスに集約する。
    /// </summary>
    public class JoinerRepository : IShvJoinerRepository, IJoinerRepository
    {
        /// <summary>
        /// The Revit document that receives every placement, rotation, parameter edit and deletion.
        /// Revit requires those edits to run inside an open transaction, and this class does not
        /// start one.
        /// </summary>
        private readonly Document _document;
        /// <summary>
        /// Used only by FindById to read a component shape from an element id; the other paths read
        /// the shape directly from the family instance.
        /// </summary>
        private readonly IComponentShapeReader _shapeReader;
        /// <summary>
        /// Supplies the primary/secondary connector pair for each entity built in
        /// CreateEntityFromFamilyInstance; a null pair there aborts with an exception.
        /// </summary>
        private readonly IConnectorRepository _connectorRepository;
        /// <summary>
        /// Create adds entities to this list, Rotate and ExtendArm replace the entry for the same
        /// id, and Delete removes it. Entities built by FindById or FindByConnector are not stored
        /// here.
        /// </summary>
        private readonly List<RoutingJoinerEntity> _entities = [];

        // 配線/材質/電流は1回のUI操作中に不変であるため、
        // UI側から明示的に設定された値を保持して使用する。
        private ComponentModel _model;
        /// <summary>
        /// These settings stay null until SetStructuralParameters runs. Create reads wiring,
        /// material and current through GetConfiguredStructuralParameters, which throws while any
        /// of them is null, and passes the voltage on as it is.
        /// </summary>
        private WiringSystemValueObject? _wiringSystem;
        private MaterialValueObject? _material;
        private RatedCurrentValueObject? _ratedCurrent;
        private RatedVoltageValueObject? _ratedVoltage;

        /// <summary>
        /// All three dependencies are required; a null throws ArgumentNullException before any
        /// field is assigned.
        /// </summary>
        public JoinerRepository(Document document, IComponentShapeReader shapeReader, IConnectorRepository connectorRepository)
        {
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(shapeReader);
            ArgumentNullException.ThrowIfNull(connectorRepository);

            _document = document;
            _shapeReader = shapeReader;
            _connectorRepository = connectorRepository;
        }

        /// <summary>
        /// 配線方式、材質、定格電流、定格電圧を設定する。
        /// JoinerControlViewModel が直接ファミリ名を組み立てないよう、
        /// Infrastructure 側がこれらの値を保持してシンボル解決に利用する。
        /// </summary>
        public void SetStructuralParameters(
            ComponentModel model,
            WiringSystemValueObject wiringSystem,
            MaterialValueObject material,
            RatedCurrentValueObject ratedCurrent,
            RatedVoltageValueObject ratedVoltage)
        {
            // Each call overwrites all five values. Entities already built keep the wiring,
            // material and current they were given, because Create copies these values into each
            // entity.
            _model = model;
            _wiringSystem = wiringSystem;
            _material = material;
            _ratedCurrent = ratedCurrent;
            _ratedVoltage = ratedVoltage;
        }

        /// <summary>
        /// 指定された座標に、指定された形状のジョイナを配置する。
        /// 形状（接続部数・分岐有無）とタイプパラメータから一意にFamilySymbolを決定する。
        /// </summary>
        public RoutingJoinerEntity Create(PositionValueObject position, JoinerTypeEnum joinerType)
        {
            ArgumentNullException.ThrowIfNull(position);

            // Called first, so a missing setup fails before the document is touched. It also runs
            // before ConvertJoinerTypeToShape, whose Elbow and ReverseElbow cases branch on the
            // model stored by the same setter.
            var (wiringSystem, material, ratedCurrent) = GetConfiguredStructuralParameters();

            var xyz = GeometryConverter.ToXYZ(position);
            var shape = ConvertJoinerTypeToShape(joinerType);
            // The symbol is chosen from model, shape, wiring, material, current and voltage. When
            // no symbol matches, this throws instead of placing some default symbol. Example:
            // model SHV with JoinerTypeEnum.Elbow asks for the ShvLShape symbol.
            var symbol = FamilySymbolLoader.GetFamilySymbol(
                _document, _model, ComponentType.Joiner, shape,
                wiringSystem, material, ratedCurrent, _ratedVoltage)
                ?? throw new InvalidOperationException(
                    $"FamilySymbolが見つかりません: model={_model}, shape={shape}");

            var familyInstance = _document.Create.NewFamilyInstance(
                xyz, symbol, StructuralType.NonStructural);

            // Fixed arm lengths are written before the regeneration below, so connector geometry
            // read while building the entity already reflects them.
            ApplyFixedLengthForShvJoinerIfNeeded(familyInstance, joinerType);

            _document.Regenerate();

            var id = RevitTypeConverter.ToElementIdValueObject(familyInstance.Id);
            // The entity keeps the requested position and the configured wiring, material and
            // current rather than reading them back from the instance.
            var entity = CreateEntityFromFamilyInstance(
                familyInstance, id, joinerType, position, wiringSystem, material, ratedCurrent);

            // Set only after the entity is built, and only when the family has the parameter and
            // it is writable; otherwise it is skipped.
            var serviceSpaceParam = familyInstance.LookupParameter("サービススペース");
            if (serviceSpaceParam is { IsReadOnly: false })
            {
                serviceSpaceParam.Set(0);
            }
            _entities.Add(entity);
            return entity;
        }

        /// <summary>
        /// ジョイナを指定された軸まわりに回転する。
        /// </summary>
        public RoutingJoinerEntity Rotate(RoutingJoinerEntity entity, RotationValueObject rotation)
        {
            ArgumentNullException.ThrowIfNull(entity);
            ArgumentNullException.ThrowIfNull(rotation);

            // An insignificant rotation returns the same entity without touching the document or
            // the cache.
            if (!rotation.IsSignificant())
            {
                return entity;
            }

            var elementId = RevitTypeConverter.ToElementId(entity.Id);
            // A missing element, or one that is not a FamilyInstance, throws here, whereas the
            // Find methods return null in that case.
            var familyInstance = _document.GetElement(elementId) as FamilyInstance;
            if (familyInstance == null)
            {
                throw new InvalidOperationException("ジョイナが見つかりません。");
            }

            var axisXyz = GeometryConverter.ToXYZ(rotation.Axis);
            // A zero-length axis skips the rotation, but the document is still regenerated and the
            // entity rebuilt below.
            if (!axisXyz.IsZeroLength())
            {
                // The axis line starts at the entity's stored position, not at the instance's
                // current location point, and runs along the requested axis vector.
                var basePoint = GeometryConverter.ToXYZ(entity.Position);
                var axis = Autodesk.Revit.DB.Line.CreateBound(basePoint, basePoint + axisXyz);
                familyInstance.Location.Rotate(axis, rotation.AngleRadians);
            }

            _document.Regenerate();

            // The rebuilt entity keeps the stored id, type, position and settings; only the
            // connector data and the values read from the instance reflect the rotation.
            var updated = CreateEntityFromFamilyInstance(
                familyInstance,
                entity.Id,
                entity.JoinerType,
                entity.Position,
                entity.WiringSystem,
                entity.Material,
                entity.RatedCurrent);

            // Every cached entry for this id is removed before the new one is added, so this path
            // leaves exactly one entry for the id.
            _entities.RemoveAll(e => e.Id.Equals(entity.Id));
            _entities.Add(updated);

            return updated;
        }

        /// <summary>
        /// ジョイナを削除する。
        /// </summary>
        public void Delete(RoutingJoinerEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);

            var elementId = RevitTypeConverter.ToElementId(entity.Id);
            var familyInstance = _document.GetElement(elementId);
            // The document deletion is skipped when the element is already gone or invalid, but
            // the cache entry is still removed, so a second call finds nothing to delete.
            if (familyInstance != null && familyInstance.IsValidObject)
            {
                _document.Delete(elementId);
            }
            _entities.RemoveAll(e => e.Id.Equals(entity.Id));
        }

        /// <summary>
        /// ElementIdに紐づくジョイナを取得する。
        /// 未ロードまたはメモリキャッシュ外の場合はRevitから再読み込みする。
        /// </summary>
        public RoutingJoinerEntity? FindById(ElementIdValueObject id, int selectedConnectorIndex, WiringSystemValueObject wiringSystem, MaterialValueObject material, RatedCurrentValueObject ratedCurrent)
        {
            ArgumentNullException.ThrowIfNull(id);

            // On a cache hit the wiring, material and current arguments are ignored. The cached
            // entity is returned, possibly with its connectors swapped, and the swapped copy is
            // not stored.
            var cached = _entities.FirstOrDefault(e => e.Id.Equals(id));
            if (cached != null)
            {
                return OrientJoinerBySelectedConnector(cached, selectedConnectorIndex);
            }

            var elementId = RevitTypeConverter.ToElementId(id);
            if (_document.GetElement(elementId) is not FamilyInstance familyInstance)
            {
                return null;
            }

            // The injected shape reader supplies the shape; a shape with no joiner mapping, such
            // as ComponentShape.Unknown, yields null.
            var joinerType = ConvertShapeToJoinerType(_shapeReader.GetComponentShape(id));
            if (joinerType is not { } resolvedType)
            {
                return null;
            }

            // Assumes a point-based placement; the cast throws InvalidCastException when Location
            // is not a LocationPoint.
            var position = GeometryConverter.ToPositionValueObject(((LocationPoint)familyInstance.Location).Point);

            // The rebuilt entity uses the caller's settings and applies the connector selection,
            // but it is not added to the cache.
            return CreateEntityFromFamilyInstance(
                familyInstance, id, resolvedType, position, wiringSystem, material, ratedCurrent, selectedConnectorIndex);
        }

        /// <summary>コネクタの所有者（ジョイナ）を取得する。</summary>
        public RoutingJoinerEntity? FindByConnector(ConnectorEntity connector)
        {
            ArgumentNullException.ThrowIfNull(connector);

            var ownerId = connector.OwnerId;

            // A cached owner is returned without any connector reorientation.
            var cached = _entities.FirstOrDefault(e => e.Id.Equals(ownerId));
            if (cached != null)
            {
                return cached;
            }

            var elementId = RevitTypeConverter.ToElementId(ownerId);
            if (_document.GetElement(elementId) is not FamilyInstance familyInstance)
            {
                return null;
            }

            var joinerType = ConvertShapeToJoinerType(ComponentShapeReader.GetComponentShapeFromFamilyInstance(familyInstance));
            if (joinerType is not { } resolvedType)
            {
                return null;
            }

            var position = GeometryConverter.ToPositionValueObject(((LocationPoint)familyInstance.Location).Point);
            // On this path the settings come from the instance's own parameters, not from the
            // values set through SetStructuralParameters.
            var wiringSystem = WiringSystemReader.GetWiringSystemFromFamilyInstance(familyInstance);
            var material = BusductMaterialReader.GetMaterialFromFamilyInstance(familyInstance);
            var ratedCurrent = RatedCurrentReader.GetRatedCurrentFromFamilyInstance(familyInstance);

            // A missing setting yields null rather than reaching CreateEntityFromFamilyInstance,
            // which throws on null settings.
            if (wiringSystem == null || material == null || ratedCurrent == null)
            {
                return null;
            }

            return CreateEntityFromFamilyInstance(familyInstance, ownerId, resolvedType, position, wiringSystem, material, ratedCurrent);
        }

        /// <summary>
        /// SHV ジョイナのアーム長を指定コネクタ方向へ追加延長する。
        /// Length1/Length2 の候補パラメータから、対象コネクタ側に対応するパラメータを
        /// 動的に決定して更新する（表示文字列に依存しない）。
        /// </summary>
        public ShvRoutingJoinerEntity? ExtendArm(ShvRoutingJoinerEntity joiner, int targetConnectorIndex, double additionalLengthMm)
        {
            ArgumentNullException.ThrowIfNull(joiner);

            // A negative length throws; zero is accepted and still goes through the parameter
            // write and regeneration.
            if (additionalLengthMm < 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(additionalLengthMm), "追加長さは0以上である必要があります。");
            }

            var elementId = RevitTypeConverter.ToElementId(joiner.Id);
            if (_document.GetElement(elementId) is not FamilyInstance familyInstance)
            {
                return null;
            }

            // The target is found by comparing Revit connector Id with the given index; an unknown
            // index yields null.
            var targetConnector = ConnectorRepository
                .GetValidConnectors(familyInstance)
                .FirstOrDefault(c => c.Id == targetConnectorIndex);
            if (targetConnector == null)
            {
                return null;
            }

            // The shape is checked only after the element and connector are found, so a missing
            // element returns null even for other shapes. Only the L and U SHV shapes have
            // extendable arms here.
            if (joiner.Shape is not (ComponentShape.ShvLShape or ComponentShape.ShvUShape))
            {
                throw new InvalidOperationException($"アームの延長は形状 {joiner.Shape} に対応していません。");
            }

            var candidateParams = new[] { "Length1", "Length2" };
            // Probing modifies and then restores the document; null means neither Length1 nor
            // Length2 moves this connector.
            var targetParameterName = FindArmParameter(familyInstance, targetConnector, candidateParams);
            if (targetParameterName == null)
            {
                return null;
            }

            var parameter = familyInstance.GetInstanceParameter(targetParameterName);
            // The chosen parameter is checked again, so the write below only reaches a writable
            // double parameter.
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Double)
            {
                return null;
            }

            var currentLength = parameter.AsDouble();
            // Double length parameters hold feet internally, so the millimetres are divided by
            // MmPerFt. With MmPerFt at 304.8, a 2.0 ft arm plus 152.4 mm becomes 2.5 ft.
            var extendedLengthInFeet = currentLength + (additionalLengthMm / UnitConstants.MmPerFt);
            parameter.Set(extendedLengthInFeet);

            // Regeneration moves the connector to the new arm end before the entity is rebuilt.
            _document.Regenerate();

            // Unlike Rotate, this path reads the position again from the instance.
            var position = GeometryConverter.ToPositionValueObject(((LocationPoint)familyInstance.Location).Point);

            // The returned entity replaces the cached entry, so a later cached lookup by the same
            // id returns the extended lengths.
            var updated = (ShvRoutingJoinerEntity)CreateEntityFromFamilyInstance(
                familyInstance,
                joiner.Id,
                joiner.JoinerType,
                position,
                joiner.WiringSystem,
                joiner.Material,
                joiner.RatedCurrent);

            _entities.RemoveAll(e => e.Id.Equals(joiner.Id));
            _entities.Add(updated);

            return updated;
        }

        // -------------------------------------------------------------------------
        // SHV ジョイナのアーム延長ヘルパー
        // -------------------------------------------------------------------------

        /// <summary>
        /// 指定コネクタの位置に対応するアーム長パラメータを動的に特定する。
        /// 値を微小変更してコネクタ origin の変化を確認する方式（座標計算・表示文字列に依存しない）。
        /// </summary>
        private string? FindArmParameter(FamilyInstance familyInstance, Autodesk.Revit.DB.Connector targetConnector, string[] candidateParams)
        {
            // The origin is captured once, before any probe, and every nudge is measured against
            // it.
            var originalOrigin = targetConnector.Origin;

            // Candidates are probed in array order and the first that moves the connector wins, so
            // Length1 is chosen when both move it.
            foreach (var paramName in candidateParams)
            {
                var param = familyInstance.GetInstanceParameter(paramName);
                // Missing, read-only or non-double parameters are skipped without probing.
                if (param == null || param.IsReadOnly || param.StorageType != StorageType.Double)
                {
                    continue;
                }

                var originalValue = param.AsDouble();

                try
                {
                    // The nudge is 0.001 in internal feet, about 0.3 mm. The threshold of 0.0005
                    // is half of it, so only a parameter that really moves this connector counts.
                    param.Set(originalValue + 0.001);
                    _document.Regenerate();

                    // The origin is read again from the same connector object after regeneration.
                    var newOrigin = targetConnector.Origin;
                    var distance = newOrigin.DistanceTo(originalOrigin);

                    if (distance > 0.0005)
                    {
                        return paramName;
                    }
                }
                finally
                {
                    // The finally block restores the value and regenerates even when the name is
                    // returned or Set throws, so probing leaves the length as it was; each probe
                    // costs two regenerations.
                    param.Set(originalValue);
                    _document.Regenerate();
                }
            }

            return null;
        }

        /// <summary>
        /// Makes the selected connector the secondary one. A negative index, an index already on
        /// the secondary connector, or one matching neither connector returns the joiner unchanged.
        /// Example: primary 0, secondary 1 and selected 0 give primary 1, secondary 0.
        /// </summary>
        private static RoutingJoinerEntity OrientJoinerBySelectedConnector(RoutingJoinerEntity joiner, int selectedConnectorIndex)
        {
            if (selectedConnectorIndex < 0)
            {
                return joiner;
            }

            if (joiner.SecondaryConnector.Index == selectedConnectorIndex)
            {
                return joiner;
            }

            if (joiner.PrimaryConnector.Index != selectedConnectorIndex)
            {
                return joiner;
            }

            // SHV entities swap through their own method, EBD/SST entities are rebuilt with the
            // pair exchanged, and any other entity type throws.
            return joiner switch
            {
                ShvRoutingJoinerEntity shvJoiner => shvJoiner.WithSwappedConnectors(),
                EbdSstRoutingJoinerEntity ebdSstJoiner => new EbdSstRoutingJoinerEntity(
                    ebdSstJoiner.Id,
                    ebdSstJoiner.JoinerType,
                    ebdSstJoiner.Position,
                    ebdSstJoiner.SecondaryConnector,
                    ebdSstJoiner.PrimaryConnector,
                    ebdSstJoiner.Model,
                    ebdSstJoiner.Shape,
                    ebdSstJoiner.TypeName,
                    ebdSstJoiner.WiringSystem,
                    ebdSstJoiner.Material,
                    ebdSstJoiner.RatedCurrent,
                    ebdSstJoiner.RatedVoltage),
                _ => throw new InvalidOperationException($"未対応のジョイナ型: {joiner.GetType().Name}"),
            };
        }

        /// <summary>
        /// Several shapes map to one type: EbdSstTurnJoiner and ShvLShape both give Elbow,
        /// ShvUShape and TurnJoiner both give ReverseElbow. The reverse direction depends on the
        /// model and lives in ConvertJoinerTypeToShape. Unmapped shapes give null.
        /// </summary>
        private static JoinerTypeEnum? ConvertShapeToJoinerType(ComponentShape shape) => shape switch
        {
            ComponentShape.PJ => JoinerTypeEnum.PJ,
            ComponentShape.JOINT => JoinerTypeEnum.Joint,
            ComponentShape.TF => JoinerTypeEnum.TF,
            ComponentShape.CrossJoiner => JoinerTypeEnum.Branch,
            ComponentShape.EbdSstTurnJoiner => JoinerTypeEnum.Elbow,
            ComponentShape.ShvLShape => JoinerTypeEnum.Elbow,
            ComponentShape.ShvUShape => JoinerTypeEnum.ReverseElbow,
            ComponentShape.ElbowJoiner => JoinerTypeEnum.ElbowJoiner,
            ComponentShape.TurnJoiner => JoinerTypeEnum.ReverseElbow,
            ComponentShape.ShvVerticalTurnJoiner => JoinerTypeEnum.VerticalElbow,
            _ => null,
        };

        /// <summary>
        /// FamilyInstanceからRoutingJoinerEntityを生成する。
        /// Infrastructure層の具体型再読込・判定はActionクラスに持ち込まず、このクラスに集約する。
        /// </summary>
        private RoutingJoinerEntity CreateEntityFromFamilyInstance(
            FamilyInstance familyInstance,
            ElementIdValueObject id,
            JoinerTypeEnum joinerType,
            PositionValueObject position,
            WiringSystemValueObject wiringSystem,
            MaterialValueObject material,
            RatedCurrentValueObject ratedCurrent,
            int selectedConnectorIndex = -1)
        {
            // All three settings must be resolved before this point; FindByConnector returns null
            // for missing ones before calling.
            ArgumentNullException.ThrowIfNull(wiringSystem);
            ArgumentNullException.ThrowIfNull(material);
            ArgumentNullException.ThrowIfNull(ratedCurrent);

            // A null connector pair throws, so an instance without both connectors cannot become
            // an entity.
            var connectors = _connectorRepository.GetPrimaryAndSecondaryConnectors(id)
                ?? throw new InvalidOperationException("コネクタが見つかりませんでした。");

            var (primaryConnector, secondaryConnector) = connectors;
            // Same rule as OrientJoinerBySelectedConnector, used by the uncached FindById path;
            // the default of -1 keeps the order the connector repository returned.
            if (selectedConnectorIndex >= 0 && primaryConnector.Index == selectedConnectorIndex)
            {
                (primaryConnector, secondaryConnector) = (secondaryConnector, primaryConnector);
            }

            // Model and shape are read from the instance, not from the stored settings, so the
            // entity type follows the placed family.
            var model = ComponentModelReader.GetComponentModelFromFamilyInstance(familyInstance);
            var shape = ComponentShapeReader.GetComponentShapeFromFamilyInstance(familyInstance);
            var typeName = familyInstance.Symbol.Name;
            var ratedVoltage = GetRatedVoltage(familyInstance);

            // SHV joiners become SHV entities with size and arm lengths. Every other model is
            // treated as EBD or SST.
            if (model == ComponentModel.SHV)
            {
                // Width and height are mandatory for SHV entities and throw when missing; the
                // three arm lengths are passed on as read.
                var width = BusductDimensionReader.GetWidthMm(familyInstance)
                    ?? throw new InvalidOperationException("SHVジョイナのタイプパラメータ「幅」が取得できません。");
                var height = BusductDimensionReader.GetHeightMm(familyInstance)
                    ?? throw new InvalidOperationException("SHVジョイナのタイプパラメータ「高さ」が取得できません。");
                var arm1 = familyInstance.GetLengthParameterMm("Length1");
                var arm2 = familyInstance.GetLengthParameterMm("Length2");
                var arm3 = familyInstance.GetLengthParameterMm("Length3");

                return new ShvRoutingJoinerEntity(
                    id, joinerType, position, primaryConnector, secondaryConnector,
                    shape, typeName, wiringSystem, material, ratedCurrent,
                    width, height, arm1, arm2, arm3, ratedVoltage);
            }

            // EBD または SST
            return new EbdSstRoutingJoinerEntity(
                id, joinerType, position, primaryConnector, secondaryConnector,
                model, shape, typeName, wiringSystem, material, ratedCurrent, ratedVoltage);
        }

        /// <summary>
        /// UI側から設定された配線/材質/定格電流を取得する共通処理。
        /// 未設定の場合はセットアップ漏れとして例外を送出する。
        /// </summary>
        private (WiringSystemValueObject wiringSystem, MaterialValueObject material, RatedCurrentValueObject ratedCurrent)
            GetConfiguredStructuralParameters()
        {
            // Checked in the order wiring, material, current, so the message names the first one
            // that is missing.
            var wiringSystem = _wiringSystem
                ?? throw new InvalidOperationException("配線方式が設定されていません。SetStructuralParametersを先に呼び出してください。");

            var material = _material
                ?? throw new InvalidOperationException("材質が設定されていません。SetStructuralParametersを先に呼び出してください。");

            var ratedCurrent = _ratedCurrent
                ?? throw new InvalidOperationException("定格電流が設定されていません。SetStructuralParametersを先に呼び出してください。");

            return (wiringSystem, material, ratedCurrent);
        }

        /// <summary>
        /// JoinerTypeからComponentShapeへの変換。
        /// </summary>
        private ComponentShape ConvertJoinerTypeToShape(JoinerTypeEnum joinerType)
        {
            // Elbow and ReverseElbow depend on the stored model: SHV gives ShvLShape or ShvUShape,
            // and any other model gives EbdSstTurnJoiner or TurnJoiner. An unmapped type gives
            // Unknown, which the symbol lookup in Create then has to resolve.
            return joinerType switch
            {
                JoinerTypeEnum.PJ => ComponentShape.PJ,
                JoinerTypeEnum.Joint => ComponentShape.JOINT,
                JoinerTypeEnum.Branch => ComponentShape.CrossJoiner,
                JoinerTypeEnum.TF => ComponentShape.TF,
                JoinerTypeEnum.ElbowJoiner => ComponentShape.ElbowJoiner,
                JoinerTypeEnum.Elbow => _model == ComponentModel.SHV
                    ? ComponentShape.ShvLShape
                    : ComponentShape.EbdSstTurnJoiner,
                JoinerTypeEnum.ReverseElbow => _model == ComponentModel.SHV
                    ? ComponentShape.ShvUShape
                    : ComponentShape.TurnJoiner,
                JoinerTypeEnum.VerticalElbow => ComponentShape.ShvVerticalTurnJoiner,
                _ => ComponentShape.Unknown
            };
        }

        /// <summary>
        /// SHV ジョイナで固定寸法値が有効な場合に
        /// Length1/2 パラメータを設定する。
        /// </summary>
        private void ApplyFixedLengthForShvJoinerIfNeeded(FamilyInstance familyInstance, JoinerTypeEnum joinerType)
        {
            // Only SHV placements get fixed arm lengths.
            if (_model != ComponentModel.SHV)
            {
                return;
            }

            var width = BusductDimensionReader.GetWidthMm(familyInstance);
            var height = BusductDimensionReader.GetHeightMm(familyInstance);

            // Elbow takes its length from the width and ReverseElbow from the height, and a
            // missing dimension throws. Other types give 0 and return below without writing
            // anything.
            var fixedLength = joinerType switch
            {
                JoinerTypeEnum.Elbow => width is { } w
                    ? SHVUnitConversionDomainService.ComputeHlLengthMm(w)
                    : throw new InvalidOperationException("SHVジョイナのタイプパラメータ「幅」が取得できません。"),
                JoinerTypeEnum.ReverseElbow => height is { } h
                    ? SHVUnitConversionDomainService.ComputeVlLengthMm(h)
                    : throw new InvalidOperationException("SHVジョイナのタイプパラメータ「高さ」が取得できません。"),
                _ => 0.0,
            };

            // A computed length of zero or less also leaves the parameters untouched.
            if (fixedLength <= 0)
            {
                return;
            }

            // 表示は mm、内部値は ft（1 mm = 1/304.8 ft）で設定する
            var lengthInFeet = fixedLength / UnitConstants.MmPerFt;

            // Length1/Length2 はインスタンスパラメータ（TypeパラメータではなくInstance Parameter）
            var lengthParams = new[] { "Length1", "Length2" };
            // Length1 and Length2 receive the same value; a missing, read-only or non-double
            // parameter is skipped silently.
            foreach (var paramName in lengthParams)
            {
                var param = familyInstance.GetInstanceParameter(paramName);
                if (param is { IsReadOnly: false, StorageType: StorageType.Double })
                {
                    param.Set(lengthInFeet);
                }
            }

            // The same value also goes to writable type parameters of the symbol. Type parameters
            // are shared by every instance of that symbol in the document.
            var symbol = familyInstance.Symbol;
            foreach (var paramName in lengthParams)
            {
                var param = symbol.GetTypeParameter(paramName);
                if (param is { IsReadOnly: false, StorageType: StorageType.Double })
                {
                    param.Set(lengthInFeet);
                }
            }
        }

        /// <summary>
        /// 定格電圧を FamilyInstance から取得する。取得失敗時は例外（基本方針に従いフォールバック値は使用しない）。
        /// </summary>
        private static RatedVoltageValueObject GetRatedVoltage(FamilyInstance familyInstance)
        {
            var ratedVoltage = RatedVoltageReader.GetRatedVoltageFromFamilyInstance(familyInstance);
            if (ratedVoltage == null)
            {
                throw new InvalidOperationException(
                    $"定格電圧パラメータが取得できません。");
            }
            return ratedVoltage;
        }
    }
}
