/*
 * Lets the user pick a joiner in Revit and builds its RoutingJoinerEntity. JoinerSelectionFilter
 * asks the component shape reader for each candidate's shape and lets JointRouteDomainService
 * decide whether it is a routing join target. JoinerSelector then reads wiring system, material
 * and rated current from the family instance. It also fetches the primary/secondary connector pair
 * and asks the joiner repository for the entity. Any lookup failure shows an error dialog and
 * prompts again; only a found entity or a cancel ends the loop.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Connector;
using ObteRo.Infrastructure.StructuralComponent;

namespace ObteRo.Infrastructure.Joiner;

/// <summary>
/// ジョイナの選択フィルタ。
/// PJ または JOINT を選択可能にする。
/// </summary>
internal sealed class JoinerSelectionFilter : ISelectionFilter
{
    private readonly IComponentShapeReader _componentShapeReader;

    public JoinerSelectionFilter(IComponentShapeReader componentShapeReader)
    {
        ArgumentNullException.ThrowIfNull(componentShapeReader);
        _componentShapeReader = componentShapeReader;
    }

    public bool AllowElement(Element element)
    {
        if (element is null) return false;
        // Non-family-instance elements are rejected before any shape lookup.
        if (element is not FamilyInstance) return false;

        var elementId = new ElementIdValueObject(element.Id.Value);
        // Revit calls this for elements under the cursor, so a shape read happens on each of those
        // calls.
        var componentShape = _componentShapeReader.GetComponentShape(elementId);
        return JointRouteDomainService.IsRoutingJoinTarget(componentShape);
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        // Any non-null reference passes. Which elements can be picked is decided in AllowElement.
        return reference is not null;
    }
}

/// <summary>
/// ジョイナの選択クラス。
/// PJ または JOINT を選択し、ジョイナエンティティを返す。
/// </summary>
public class JoinerSelector : IJoinerSelector
{
    private readonly UIDocument _uiDocument;
    private readonly IJoinerRepository _joinerRepository;
    private readonly IConnectorRepository _connectorRepository;
    /// <summary>
    /// Built once in the constructor and reused for every pick.
    /// </summary>
    private readonly ISelectionFilter _filter;

    public JoinerSelector(
        UIDocument uiDocument,
        IComponentShapeReader componentShapeReader,
        IJoinerRepository joinerRepository,
        IConnectorRepository connectorRepository)
    {
        ArgumentNullException.ThrowIfNull(uiDocument);
        ArgumentNullException.ThrowIfNull(componentShapeReader);
        ArgumentNullException.ThrowIfNull(joinerRepository);
        ArgumentNullException.ThrowIfNull(connectorRepository);

        _uiDocument = uiDocument;
        _joinerRepository = joinerRepository;
        _connectorRepository = connectorRepository;
        _filter = new JoinerSelectionFilter(componentShapeReader);
    }

    /// <summary>
    /// ジョイナを選択してエンティティを返す。
    /// </summary>
    /// <returns>選択されたジョイナエンティティ。キャンセルされた場合はnull。</returns>
    public RoutingJoinerEntity? SelectJoinerForRouteJoin()
    {
        // Each error ends with continue, which re-prompts the user. The loop exits only by
        // returning an entity or through cancellation.
        while (true)
        {
            try
            {
                var reference = _uiDocument.Selection.PickObject(
                    ObjectType.Element,
                    _filter,
                    "PJ（EBD/SST）またはJOINT（SHV）を選択してください。");

                var element = _uiDocument.Document.GetElement(reference);
                var elementId = new ElementIdValueObject(element.Id.Value);

                // The cast relies on the filter having admitted only FamilyInstance elements.
                var familyInstance = (FamilyInstance)element;
                var wiringSystem = WiringSystemReader.GetWiringSystemFromFamilyInstance(familyInstance);
                var material = BusductMaterialReader.GetMaterialFromFamilyInstance(familyInstance);
                var ratedCurrent = RatedCurrentReader.GetRatedCurrentFromFamilyInstance(familyInstance);

                // All three type values are required. If any is missing, the user sees an error
                // and picks again.
                if (wiringSystem == null || material == null || ratedCurrent == null)
                {
                    TaskDialog.Show("エラー", "選択したジョイナのタイプパラメータを取得できませんでした。");
                    continue;
                }

                // Null means the element lacks the expected connector pair. Only the secondary
                // connector's index is used below.
                var connectorPair = _connectorRepository.GetPrimaryAndSecondaryConnectors(elementId);
                if (connectorPair is null)
                {
                    TaskDialog.Show("エラー", "選択したジョイナにコネクタが見つかりませんでした。");
                    continue;
                }

                // The entity is looked up by element id, secondary connector index and the three
                // type values read above.
                var joinerEntity = _joinerRepository.FindById(
                    elementId,
                    connectorPair.Value.secondary.Index,
                    wiringSystem,
                    material,
                    ratedCurrent);

                if (joinerEntity == null)
                {
                    TaskDialog.Show("エラー", "ジョイナのエンティティを取得できませんでした。");
                    continue;
                }

                return joinerEntity;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }
    }
}
