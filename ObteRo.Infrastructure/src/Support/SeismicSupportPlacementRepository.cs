/*
 * Places one support family instance for each support entity, at its picked point, inside one
 * transaction. The constructor shares one family symbol resolver among the steel, bolt and parent
 * family repositories. PlaceSupports resolves the steel and threaded rod symbols and the selector
 * parameter names, then the parent symbol built from them, all before the transaction. Inside it,
 * the code activates the symbols, regenerates, and then for each support creates the instance,
 * applies nested types and lengths, and aligns it. The returned ids follow the input order.
 */
namespace ObteRo.Infrastructure.Support;

using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using ObteRo.Domain.SupportPart;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.Geometry;
using ObteRo.Infrastructure.SupportPart;
using System;
using System.Collections.Generic;

/// <summary>
/// 耐震支持材をファミリインスタンスとして配置する。
/// </summary>
public sealed class SeismicSupportPlacementRepository : ISupportPlacementRepository
{
    private readonly Document _document;
    private readonly SupportPartSymbolRepository _supportPartSymbolRepository;
    private readonly SupportParentFamilyRepository _supportParentFamilyRepository;
    private readonly SupportOperationFamilyApplier _familyApplier;

    public SeismicSupportPlacementRepository(
        Document document,
        ISteelSizeDefinitionRepository steelSizeDefinitionRepository,
        IBoltSizeDefinitionRepository boltSizeDefinitionRepository)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(steelSizeDefinitionRepository);
        ArgumentNullException.ThrowIfNull(boltSizeDefinitionRepository);

        _document = document;
        var familySymbolResolver = new RevitFamilySymbolResolver(document);
        _supportPartSymbolRepository = new SupportPartSymbolRepository(
            new SteelFamilySymbolRepository(familySymbolResolver, steelSizeDefinitionRepository),
            new BoltFamilySymbolRepository(familySymbolResolver, boltSizeDefinitionRepository));
        _supportParentFamilyRepository = new SupportParentFamilyRepository(document, familySymbolResolver);
        _familyApplier = new SupportOperationFamilyApplier();
    }

    /// <inheritdoc />
    public IReadOnlyList<ElementIdValueObject> PlaceSupports(
        SupportStructureSelectionValueObject selection,
        IReadOnlyList<SupportEntity> supports)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(supports);
        // An empty list is rejected before any symbol lookup or transaction.
        if (supports.Count == 0)
        {
            throw new ArgumentException("配置する支持材が指定されていません。", nameof(supports));
        }

        (string firstTypeSelectorParameterName, string secondTypeSelectorParameterName, FamilySymbol hSteelSymbol, FamilySymbol threadedRodSymbol) =
            _supportPartSymbolRepository.Get(selection);
        FamilySymbol supportParentSymbol = _supportParentFamilyRepository.Get(
            selection.SupportShape.ShapeCode,
            selection.SupportShape.OperationType,
            firstTypeSelectorParameterName,
            secondTypeSelectorParameterName,
            hSteelSymbol,
            threadedRodSymbol);

        var placedSupportIds = new List<ElementIdValueObject>();
        using (var transacton = new Transaction(_document, "支持材を配置"))
        {
            transacton.Start();
            // Revit needs symbols to be active before NewFamilyInstance can use them, so
            // activation and a Regenerate come before the loop.
            _familyApplier.ActivateSymbolsIfNeeded(
                supportParentSymbol,
                hSteelSymbol,
                threadedRodSymbol);
            _document.Regenerate();
            for (var i=0; i < supports.Count; i++)
            {
                SupportEntity support = supports[i];
                // A support without a component or a point throws partway through the loop.
                // Because Commit is never reached, instances created earlier are not committed.
                if (support.ComponentId == null || support.PlacementPoint == null)
                {
                    throw new InvalidOperationException("配置前の支持材エンティティに配置先情報がありません。");
                }

                Element component = GetComponent(support.ComponentId);
                XYZ plotPoint = GeometryConverter.ToXYZ(support.PlacementPoint);
                // The nearest connector direction is used twice: to project the point and to align
                // the support.
                XYZ connectorDirection = SupportOperationGeometryService.GetNearestConnectorDirection(component, plotPoint);
                // The instance is created at the point returned by the projection, not at the raw
                // clicked point.
                XYZ zPlotPoint = SupportOperationGeometryService.ProjectPointToComponentBottom(
                            component, plotPoint, connectorDirection);
                FamilyInstance supportInstance = _document.Create.NewFamilyInstance(
                    zPlotPoint,
                    supportParentSymbol,
                    Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

                // The nested steel and rod types are set before the length parameters and the
                // alignment are applied.
                _familyApplier.ApplyNestedFamilyTypes(
                supportInstance,
                    firstTypeSelectorParameterName,
                    secondTypeSelectorParameterName,
                    hSteelSymbol,
                    threadedRodSymbol);
                ApplyOperationLengthParameters(supportInstance, support, selection.SupportShape.OperationType);
                // The selection's reversal flag is passed through to the alignment step.
                SupportOperationGeometryService.AlignSupportDirectionPerpendicularToConnector(
                    _document,
                    supportInstance,
                    connectorDirection,
                    zPlotPoint,
                    selection.IsReversed());
                placedSupportIds.Add(RevitTypeConverter.ToElementIdValueObject(supportInstance.Id));
            }
            transacton.Commit();
            // The return happens after Commit and inside the using block, so the transaction is
            // disposed after it has been committed.
            return placedSupportIds;
        }
    }

    private Element GetComponent(ElementIdValueObject componentId)
    {
        ElementId elementId = RevitTypeConverter.ToElementId(componentId);
        return _document.GetElement(elementId)
            ?? throw new InvalidOperationException("支持材を配置する構成部材を取得できませんでした。");
    }

    /// <summary>
    /// 配置済みの支持材に横鋼材と吊ボルトの長さ寸法を適用する。
    /// </summary>
    private void ApplyOperationLengthParameters(
        FamilyInstance supportInstance,
        SupportEntity support,
        SupportOperationTargetTypeEnum operationType)
    {
        // For Unknown the length step is skipped, and the instance keeps whatever length values
        // the family already has.
        if (operationType == SupportOperationTargetTypeEnum.Unknown) return;
        if (operationType == SupportOperationTargetTypeEnum.HangerSupport)
        {
            if (support is not HangerSupportEntity hangerSupportEntity)
            {
                throw new InvalidOperationException("吊り支持材の配置に必要なエンティティ型が不正です。");
            }
            LengthValueObject horizontalMemberLength = hangerSupportEntity.HorizontalMemberLength
                ?? throw new InvalidOperationException("吊り支持材の横部材長さを算出できませんでした。");
            LengthValueObject hangingBoltPitch = hangerSupportEntity.HangingBoltPitch
                ?? throw new InvalidOperationException("吊り支持材の吊りボルトピッチを算出できませんでした。");
            // The bolt pitch is written and regenerated first, and W2 is written only when it is
            // writable. When W2 is not writable, the horizontal length must still be non-null but
            // is never written.
            SupportParameterMapper.SetHangerBoltPitch(supportInstance, hangingBoltPitch);
            _document.Regenerate();
             if (SupportParameterMapper.IsHangerW2Writable(supportInstance))
            {
                SupportParameterMapper.SetHangerHorizontalSteelLength(supportInstance, horizontalMemberLength);
                _document.Regenerate();
            }
            return;
        }
        if (operationType == SupportOperationTargetTypeEnum.SeismicCeilingSupport)
        {
            if (support is not SeismicCeilingSupportEntity supportEntity)
            {
                throw new InvalidOperationException("耐震支持材の配置に必要なエンティティ型が不正です。");
            }
            LengthValueObject horizontalMemberLength = supportEntity.HorizontalMemberLength
                ?? throw new InvalidOperationException("耐震支持材の横部材長さを算出できませんでした。");
            SupportParameterMapper.SetSeismicCeilingHorizontalSteelLength(
                supportInstance,
                horizontalMemberLength);
            _document.Regenerate();
            return;
        }
        // Any other operation type throws here, and the whole placement transaction is left
        // uncommitted.
        throw new InvalidOperationException($"未対応の支持材操作種別です Type={operationType}");
    }
}
