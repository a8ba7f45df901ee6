/*
 * Walks an MEP run one element at a time for seismic-component analysis. CreateStartStep wraps the
 * picked instance and connector into a first step. Each GetNextStep call follows the current
 * connector's links to the neighbouring family instance and picks the connector through which the
 * walk leaves it. Both methods build the component snapshot through CreateComponentValueObject,
 * which reads the id, connector directions, a type parameter, layout vectors and position, and
 * checks whether the bounding box touches any ceiling given to the constructor. A returned step
 * can be passed back into GetNextStep, and null means no further element was found.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.SystemComponent;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;
using ObteRo.Infrastructure.Instance;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Ceiling;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Busduct;

namespace ObteRo.Infrastructure.SystemComponent;

using Connector = Autodesk.Revit.DB.Connector;

/// <summary>
/// 耐震システム部材の経路探索に必要な読み取りを担当するインフラストラクチャリポジトリ
/// </summary>
/// <remarks>
/// コンストラクタ: 経路探索に必要な Revit ドキュメントと天井集合を受け取る
/// GetNextStep: 現在の探索ステップから次の隣接要素候補を返す
/// </remarks>
public sealed class SeismicSystemComponentTraversalRepository : ISeismicSystemComponentTraversalRepository
{
    // 配線構造（分類）を取得するタイプパラメータ名
    private const string ComponentTypeParameterName = "タイプ";

    /// <summary>
    /// Read on every GetNextStep call to resolve element ids back to Revit elements.
    /// </summary>
    private readonly Document _document;
    /// <summary>
    /// Tested against each component's bounding box to set its in-ceiling flag; this class never
    /// modifies it.
    /// </summary>
    private readonly IReadOnlyList<CeilingValueObject> _ceilings;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="document">Revit ドキュメント</param>
    /// <param name="ceilings">天井集合</param>
    /// <exception cref="ArgumentNullException">引数が null の場合</exception>
    public SeismicSystemComponentTraversalRepository(
        Document document,
        IReadOnlyList<CeilingValueObject> ceilings)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(ceilings);

        this._document = document;
        this._ceilings = ceilings;
    }

    /// <summary>
    /// 選択済み始点コネクタから探索開始ステップを生成する
    /// </summary>
    /// <param name="familyInstance">探索開始要素</param>
    /// <param name="startConnector">探索開始コネクタ</param>
    /// <returns>探索開始ステップ</returns>
    public SeismicSystemComponentTraversalStepValueObject CreateStartStep(FamilyInstance familyInstance, Connector startConnector)
    {
        ArgumentNullException.ThrowIfNull(familyInstance);
        ArgumentNullException.ThrowIfNull(startConnector);

        var component = this.CreateComponentValueObject(familyInstance);
        // Setting the previous id to the start element itself makes the first GetNextStep skip any
        // linked connector owned by that same element.
        var previousElementId = component.ElementId;
        return new SeismicSystemComponentTraversalStepValueObject(component, startConnector.Id, previousElementId);
    }

    /// <summary>
    /// 現在の探索ステップから、次の隣接要素候補を返す
    /// </summary>
    /// <param name="currentStep">現在の探索ステップ</param>
    /// <returns>次の探索ステップ。見つからない場合は null</returns>
    /// <exception cref="ArgumentNullException">引数が null の場合</exception>
    public SeismicSystemComponentTraversalStepValueObject? GetNextStep(SeismicSystemComponentTraversalStepValueObject currentStep)
    {
        ArgumentNullException.ThrowIfNull(currentStep);

        var elementId = RevitTypeConverter.ToElementId(currentStep.Component.ElementId);
        // A deleted or non-family element ends the walk with null rather than an exception.
        if (this._document.GetElement(elementId) is not FamilyInstance instance)
        {
            return null;
        }

        var connector = ConnectorRepository.GetConnectorById(instance, currentStep.ConnectorId);
        if (connector == null)
        {
            return null;
        }

        var previousElementId = currentStep.PreviousElementId is null
            ? null
            : RevitTypeConverter.ToElementId(currentStep.PreviousElementId);

        // AllRefs lists the connectors joined to the current one; after GetValidConnectors filters
        // them, the first one not owned by the element just left becomes the step forward, which
        // keeps the walk from turning back.
        Connector? nextConnector = ConnectorRepository.GetValidConnectors(connector.AllRefs.Cast<Connector>())
            .FirstOrDefault(candidate => previousElementId is null || candidate.Owner.Id != previousElementId);
        if (nextConnector is null)
        {
            return null;
        }

        if (nextConnector.Owner is not FamilyInstance nextInstance)
        {
            return null;
        }

        var connectorManager = nextInstance.MEPModel?.ConnectorManager;
        if (connectorManager is null || connectorManager.Connectors is null || connectorManager.Connectors.Size == 0)
        {
            return null;
        }

        var availableConnectors = new List<Connector>();

        availableConnectors.AddRange(ConnectorRepository.GetValidConnectors(connectorManager.Connectors.Cast<Connector>()));

        if (availableConnectors.Count == 0)
        {
            return null;
        }

        Connector? nextCandidateConnector = null;
        // An element with a single valid connector is entered and left through that same
        // connector.
        if (availableConnectors.Count == 1)
        {
            nextCandidateConnector = availableConnectors[0];
        }
        else
        {
            // Otherwise the exit is the first valid connector other than the entry one; for
            // example, a fitting with connectors 1 and 2 entered via 2 leaves via 1, and with
            // three or more only the first non-entry connector in enumeration order is followed.
            nextCandidateConnector = availableConnectors.FirstOrDefault(connectorCandidate =>
                connectorCandidate.Id != nextConnector.Id);
        }

        if (nextCandidateConnector is null)
        {
            return null;
        }

        var nextComponent = this.CreateComponentValueObject(nextInstance);
        // The current component becomes the previous element, so the next call excludes connectors
        // it owns.
        return new SeismicSystemComponentTraversalStepValueObject(
            nextComponent,
            nextCandidateConnector.Id,
            currentStep.Component.ElementId);
    }

    /// <summary>
    /// FamilyInstance から耐震システム部材の経路探索値オブジェクトを生成する
    /// </summary>
    /// <param name="instance">対象インスタンス</param>
    /// <returns>耐震システム部材の経路探索用値オブジェクト</returns>
    private SeismicSystemComponentEntity CreateComponentValueObject(FamilyInstance instance)
    {
        var elementId = RevitTypeConverter.ToElementIdValueObject(instance.Id);

        var boundingBox = ElementBoundingBoxHelper.TryGetAxisAlignedBoundingBox(instance);
        // An element with no bounding box is treated as outside every ceiling.
        var isInCeiling = boundingBox is not null && CeilingValueObject.IntersectsAny(boundingBox, this._ceilings);

        var directions = ConnectorRepository.GetConnectorDirections(instance);

        var componentType = ParseComponentType(instance);

        var (layoutConnectorDirection, layoutConnectorPlaneNormal) = ConnectorRepository.GetLayoutConnectorVectors(instance);
        // Layout direction needs both the connector direction and its plane normal; if either is
        // missing it falls back to DirectionEnum.None.
        var layoutDirection = layoutConnectorDirection is not null && layoutConnectorPlaneNormal is not null
            ? SeismicSystemComponentEntity.GetLayoutDirectionFromConnectors([layoutConnectorDirection], [layoutConnectorPlaneNormal])
            : DirectionEnum.None;
        var isVerticalLayout = SeismicSystemComponentEntity.IsVerticalLayoutFromDirections(directions);
        var direction = SeismicSystemComponentEntity.GetDirection(directions);

        // Point-based instances use their location point, and other instances fall back to the
        // bounding-box centre; an element with neither throws InvalidOperationException.
        var position = instance.Location is LocationPoint
            ? GeometryConverter.GetLocationPointPosition(instance)
            : boundingBox?.Center ?? throw new InvalidOperationException("構成部材の位置を取得できませんでした。");

        return new SeismicSystemComponentEntity(
            elementId,
            isInCeiling,
            componentType,
            layoutDirection,
            isVerticalLayout,
            direction,
            position);
    }

    /// <summary>
    /// 配線構造のタイプパラメータから分類を取得する
    /// </summary>
    /// <param name="instance">対象の FamilyInstance</param>
    /// <returns>パラメータ値から解析した配線構造</returns>
    private static ComponentType ParseComponentType(FamilyInstance instance)
    {
        // Reads the type-level parameter named by ComponentTypeParameterName and lets the domain
        // entity map that text to a ComponentType.
        var componentTypeText = RevitParameterReader.GetTypeParameterText(instance, ComponentTypeParameterName);
        return SeismicSystemComponentEntity.ParseComponentType(componentTypeText);
    }
}
