/*
 * Turns picked or given Revit elements into routing components. Each path first calls
 * ValidateAndGetStructuralParams, which requires valid model, type and shape readings, and
 * requires that wiring system, material and rated current can all be read from the family
 * instance. It then takes a connector index from the connector repository and dispatches on
 * component type to the duct, joiner or unit repository. When that lookup finds nothing, it falls
 * back to the uncategorized repository. The interactive single picks loop, showing a dialog after
 * each rejected pick, until an element resolves or the user cancels. It also writes the outdoor
 * flag back onto an element.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Unit;
using ObteRo.Domain.UncategorizedComponent;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.StructuralComponent;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace ObteRo.Infrastructure.Routing;

public class RoutingComponentRepository : IRoutingComponentRepository
{
    /// <summary>
    /// Looked up by name in SetOutdoorParameter, so an element whose family has no parameter with
    /// exactly this name is silently left unchanged.
    /// </summary>
    private const string OutdoorParameterName = "屋外";

    private readonly UIDocument _uiDocument;
    private readonly IConnectorRepository _connectorRepository;
    private readonly IComponentModelReader _componentModelReader;
    private readonly IComponentTypeReader _componentTypeReader;
    private readonly IComponentShapeReader _componentShapeReader;
    private readonly IDuctRepository _ductRepository;
    private readonly IJoinerRepository _joinerRepository;
    private readonly IUnitRepository _unitRepository;
    private readonly IUncategorizedComponentRepository _uncategorizedComponentRepository;

    public RoutingComponentRepository(
        UIDocument uiDocument,
        IConnectorRepository connectorRepository,
        IComponentModelReader componentModelReader,
        IComponentTypeReader componentTypeReader,
        IComponentShapeReader componentShapeReader,
        IDuctRepository ductRepository,
        IJoinerRepository joinerRepository,
        IUnitRepository unitRepository,
        IUncategorizedComponentRepository uncategorizedComponentRepository)
    {
        ArgumentNullException.ThrowIfNull(uiDocument);
        ArgumentNullException.ThrowIfNull(connectorRepository);
        ArgumentNullException.ThrowIfNull(componentModelReader);
        ArgumentNullException.ThrowIfNull(componentTypeReader);
        ArgumentNullException.ThrowIfNull(componentShapeReader);
        ArgumentNullException.ThrowIfNull(ductRepository);
        ArgumentNullException.ThrowIfNull(joinerRepository);
        ArgumentNullException.ThrowIfNull(unitRepository);
        ArgumentNullException.ThrowIfNull(uncategorizedComponentRepository);

        _uiDocument = uiDocument;
        _connectorRepository = connectorRepository;
        _componentModelReader = componentModelReader;
        _componentTypeReader = componentTypeReader;
        _componentShapeReader = componentShapeReader;
        _ductRepository = ductRepository;
        _joinerRepository = joinerRepository;
        _unitRepository = unitRepository;
        _uncategorizedComponentRepository = uncategorizedComponentRepository;
    }

    /// <summary>
    /// Chooses the connector that the repository reports as nearest to the clicked point, so where
    /// the user clicks on the element decides which connector routing starts from. The method
    /// returns null on cancel, and also when the repositories resolve nothing.
    /// </summary>
    public IRoutingComponent? SelectRoutingComponent()
    {
        while (true)
        {
            try
            {
                var reference = _uiDocument.Selection.PickObject(ObjectType.Element);
                var elementId = new ElementIdValueObject(
                    _uiDocument.Document.GetElement(reference).Id.Value);

                // GlobalPoint is the point on the element where the user clicked, and it is used
                // only to pick the nearest connector.
                var position = RevitTypeConverter.ToPositionValueObject(reference.GlobalPoint);

                var (isValid, wiringSystem, material, ratedCurrent) =
                    ValidateAndGetStructuralParams(elementId);

                if (!isValid)
                {
                    TaskDialog.Show("エラー", "ルーティング対象の部材ではありません。\n再度選択してください。");
                    // continue re-issues PickObject, so the loop ends only by returning a result
                    // or by cancellation.
                    continue;
                }

                var connector = _connectorRepository.GetNearestConnector(elementId, position);
                if (connector is null)
                {
                    TaskDialog.Show("注意", "選択した部材に未接続のコネクタがありません。\n再度選択してください。");
                    continue;
                }

                // The type is read again here because ValidateAndGetStructuralParams reads it but
                // does not return it.
                var type = _componentTypeReader.GetComponentType(elementId);
                return GetRoutingComponent(type, elementId, connector.Index, wiringSystem, material, ratedCurrent);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Works like SelectRoutingComponent, but the click position does not choose the connector. The
    /// secondary connector of the primary/secondary pair is always used, and the clicked point is
    /// returned alongside for the caller to use separately. Cancel returns (null, null).
    /// </summary>
    public (IRoutingComponent? Component, PositionValueObject? PickedPosition) SelectRoutingComponentRegardlessOfConnector()
    {
        while (true)
        {
            try
            {
                var reference = _uiDocument.Selection.PickObject(ObjectType.Element);
                var element = _uiDocument.Document.GetElement(reference);
                var position = RevitTypeConverter.ToPositionValueObject(reference.GlobalPoint);
                var elementId = new ElementIdValueObject(element.Id.Value);

                var (isValid, wiringSystem, material, ratedCurrent) =
                    ValidateAndGetStructuralParams(elementId);

                if (!isValid)
                {
                    TaskDialog.Show("エラー", "ルーティング対象の部材ではありません。\n再度選択してください。");
                    continue;
                }

                // Fails when the repository cannot supply both a primary and a secondary connector
                // for the element.
                var connectors = _connectorRepository.GetPrimaryAndSecondaryConnectors(elementId);
                if (!connectors.HasValue)
                {
                    TaskDialog.Show("エラー", "選択した部材に有効なコネクタがありません。\n再度選択してください。");
                    continue;
                }

                var type = _componentTypeReader.GetComponentType(elementId);
                var component = GetRoutingComponent(
                    type,
                    elementId,
                    connectors.Value.secondary.Index,
                    wiringSystem,
                    material,
                    ratedCurrent);

                // The picked position is returned even when the repositories resolve no component.
                return (component, position);
            }
            catch (OperationCanceledException)
            {
                return (null, null);
            }
        }
    }

    /// <summary>
    /// 複数のルーティング対象コンポーネントを選択する。
    /// 選択された各部材のコネクタ情報に基づいて、ルーティングコンポーネントを取得する。
    /// </summary>
    public IReadOnlyList<IRoutingComponent> SelectRoutingComponents()
    {
        // Invalid elements, elements without a connector pair and unresolved components are
        // skipped without any dialog, so the result can be shorter than the selection or empty.
        var routingComponents = new List<IRoutingComponent>();
        try
        {
            // PickObjects lets the user select several elements before finishing, and only this
            // call can throw the cancel exception.
            var references = _uiDocument.Selection.PickObjects(ObjectType.Element);
            foreach (var reference in references)
            {
                var elementId = new ElementIdValueObject(
                    _uiDocument.Document.GetElement(reference).Id.Value);

                var (isValid, wiringSystem, material, ratedCurrent) =
                    ValidateAndGetStructuralParams(elementId);

                if (isValid)
                {
                    var connectors = _connectorRepository.GetPrimaryAndSecondaryConnectors(elementId);
                    if (connectors.HasValue)
                    {
                        var type = _componentTypeReader.GetComponentType(elementId);

                        var routingComponent = GetRoutingComponent(
                            type,
                            elementId,
                            connectors.Value.secondary.Index,
                            wiringSystem,
                            material,
                            ratedCurrent);

                        if (routingComponent is not null)
                        {
                            routingComponents.Add(routingComponent);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation happens inside PickObjects, before any element is processed, so nothing
            // has been collected yet and an empty array is returned.
            return Array.Empty<IRoutingComponent>();
        }

        return routingComponents;
    }

    /// <summary>
    /// Non-interactive counterpart for a known id. It uses the same validation and
    /// secondary-connector choice, but returns null instead of prompting again. Although the
    /// parameter is nullable, null throws ArgumentNullException.
    /// </summary>
    public IRoutingComponent? FindRoutingComponentRegardlessOfConnector(ElementIdValueObject? elementId)
    {
        ArgumentNullException.ThrowIfNull(elementId);

        var (isValid, wiringSystem, material, ratedCurrent) =
            ValidateAndGetStructuralParams(elementId);

        if (!isValid)
        {
            return null;
        }

        var connectors = _connectorRepository.GetPrimaryAndSecondaryConnectors(elementId);
        if (!connectors.HasValue)
        {
            return null;
        }

        var type = _componentTypeReader.GetComponentType(elementId);

        return GetRoutingComponent(
            type,
            elementId,
            connectors.Value.secondary.Index,
            wiringSystem,
            material,
            ratedCurrent);
    }

    /// <summary>
    /// Returns false with three nulls when any reader reports Invalid, when the element is not a
    /// FamilyInstance, or when any structural value cannot be read. Otherwise all three values are
    /// non-null, so callers pass them on without further checks.
    /// </summary>
    private (bool IsValid, WiringSystemValueObject? WiringSystem, MaterialValueObject? Material, RatedCurrentValueObject? RatedCurrent)
        ValidateAndGetStructuralParams(ElementIdValueObject elementId)
    {
        var componentModel = _componentModelReader.GetComponentModel(elementId);
        var componentType = _componentTypeReader.GetComponentType(elementId);
        var componentShape = _componentShapeReader.GetComponentShape(elementId);

        // The element lookup is skipped when any of the three readings is Invalid.
        if (componentModel == ComponentModel.Invalid ||
            componentType == ComponentType.Invalid ||
            componentShape == ComponentShape.Invalid)
        {
            return (false, null, null, null);
        }

        if (_uiDocument.Document.GetElement(
            new ElementId(elementId.Value)) is not FamilyInstance instance)
        {
            return (false, null, null, null);
        }

        // Each reader takes its value from the family instance, and a null from any one of them
        // makes the element unusable for routing.
        var wiringSystem = WiringSystemReader.GetWiringSystemFromFamilyInstance(instance);
        var material = BusductMaterialReader.GetMaterialFromFamilyInstance(instance);
        var ratedCurrent = RatedCurrentReader.GetRatedCurrentFromFamilyInstance(instance);

        if (wiringSystem is null || material is null || ratedCurrent is null)
        {
            return (false, null, null, null);
        }

        return (true, wiringSystem, material, ratedCurrent);
    }

    private IRoutingComponent? GetRoutingComponent(
        ComponentType type,
        ElementIdValueObject ownerId,
        int connectorIndex,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent)
    {
        // Uncategorized and every unlisted type both go to the uncategorized repository, which
        // receives no structural parameters. For example, a Duct whose duct lookup returns null is
        // resolved by the uncategorized repository with the same owner and connector index.
        IRoutingComponent? result = type switch
        {
            ComponentType.Duct => GetDuctComponent(ownerId, connectorIndex, wiringSystem, material, ratedCurrent),
            ComponentType.Joiner => GetJoinerComponent(ownerId, connectorIndex, wiringSystem, material, ratedCurrent),
            ComponentType.Unit => GetUnitComponent(ownerId, connectorIndex, wiringSystem, material, ratedCurrent),
            ComponentType.Uncategorized => GetUncategorizedComponent(ownerId, connectorIndex),
            _ => GetUncategorizedComponent(ownerId, connectorIndex),
        };

        return result;
    }

    private IRoutingComponent? GetDuctComponent(
        ElementIdValueObject ownerId,
        int connectorIndex,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent)
    {
        // The type pattern treats a null result, or one that is not an IRoutingComponent, as not
        // found, and the code falls back to the uncategorized lookup.
        if (_ductRepository.FindById(
            ownerId,
            connectorIndex,
            wiringSystem,
            material,
            ratedCurrent) is IRoutingComponent duct)
        {
            return duct;
        }

        return GetUncategorizedComponent(ownerId, connectorIndex);
    }

    private IRoutingComponent? GetJoinerComponent(
        ElementIdValueObject ownerId,
        int connectorIndex,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent)
    {
        var joiner = _joinerRepository.FindById(
            ownerId,
            connectorIndex,
            wiringSystem,
            material,
            ratedCurrent);

        // A null joiner means the joiner repository could not resolve this owner and connector, so
        // the uncategorized lookup is tried.
        if (joiner is not null)
        {
            return joiner;
        }

        return GetUncategorizedComponent(ownerId, connectorIndex);
    }

    private IRoutingComponent? GetUnitComponent(
        ElementIdValueObject ownerId,
        int connectorIndex,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent)
    {
        // Only a RoutingUnitEntity counts as found, and any other returned type falls through to
        // the uncategorized lookup.
        if (_unitRepository.FindById(
            ownerId,
            connectorIndex,
            wiringSystem,
            material,
            ratedCurrent) is RoutingUnitEntity unit)
        {
            return unit;
        }

        return GetUncategorizedComponent(ownerId, connectorIndex);
    }

    private IRoutingComponent? GetUncategorizedComponent(
        ElementIdValueObject ownerId,
        int connectorIndex)
    {
        // Final fallback, whose result, possibly null, passes unchanged up to every public
        // selection method.
        return _uncategorizedComponentRepository.FindById(ownerId, connectorIndex);
    }

    /// <summary>
    /// Writes 1 for outdoor and 0 for indoor into the integer parameter. A missing or invalid
    /// element, or a missing, read-only or non-integer parameter, is skipped without error. Setting
    /// a parameter changes the model, and no transaction is started here, so one must already be
    /// open.
    /// </summary>
    public void SetOutdoorParameter(IRoutingComponent component, bool isOutdoor)
    {
        ArgumentNullException.ThrowIfNull(component);

        var elementId = new ElementId(component.Id.Value);
        var element = _uiDocument.Document.GetElement(elementId);
        if (element is null || !element.IsValidObject)
        {
            return;
        }

        var outdoorParam = element.LookupParameter(OutdoorParameterName);
        if (outdoorParam is not null && !outdoorParam.IsReadOnly &&
            outdoorParam.StorageType == StorageType.Integer)
        {
            outdoorParam.Set(isOutdoor ? 1 : 0);
        }
    }
}
