/*
 * Changes an existing support instance to the family type that matches a new structure selection,
 * and carries one length across when the support switches between the hanger and ceiling-seismic
 * forms. The constructor builds one symbol resolver over the document and passes it to the steel,
 * bolt and parent-family lookups, so all three resolve against the same document. ChangeType reads
 * the current shape and the value to carry over before anything is modified. It resolves every
 * symbol outside the transaction, then activates symbols, retypes the instance, sets nested types
 * and writes the carried value inside one transaction.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using ObteRo.Domain.SupportPart;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.SupportPart;
namespace ObteRo.Infrastructure.Support
{
    public sealed class SeismicSupportTypeChangeRepository : ISupportTypeChangeRepository
    {
        private readonly Document _document;
        private readonly SupportPartSymbolRepository _supportPartSymbolRepository;
        private readonly SupportParentFamilyRepository _supportParentFamilyRepository;
        private readonly SupportOperationFamilyApplier _familyApplier;
        public SeismicSupportTypeChangeRepository(
            Document document,
            ISteelSizeDefinitionRepository steelSizeDefinitionRepository,
            IBoltSizeDefinitionRepository boltSizeDefinitionRepository)
        {
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(
                steelSizeDefinitionRepository);
            ArgumentNullException.ThrowIfNull(
                boltSizeDefinitionRepository);
            _document = document;
            // The steel, bolt and parent-family repositories share this one resolver, so part
            // lookups and parent-family lookups go through one object bound to this document.
            RevitFamilySymbolResolver resolver =
                new RevitFamilySymbolResolver(
                    document);
            SteelFamilySymbolRepository steelFamilySymbolRepository =
                new SteelFamilySymbolRepository(
                    resolver,
                    steelSizeDefinitionRepository);
            BoltFamilySymbolRepository boltFamilySymbolRepository =
                new BoltFamilySymbolRepository(
                    resolver,
                    boltSizeDefinitionRepository);
            _supportPartSymbolRepository =
                new SupportPartSymbolRepository(
                    steelFamilySymbolRepository,
                    boltFamilySymbolRepository);
            _supportParentFamilyRepository =
                new SupportParentFamilyRepository(
                    document,
                    resolver);
            _familyApplier =
                new SupportOperationFamilyApplier();
        }
        public void ChangeType(
            ElementIdValueObject supportId,
            SupportStructureSelectionValueObject selection)
        {
            ArgumentNullException.ThrowIfNull(supportId);
            ArgumentNullException.ThrowIfNull(selection);
            ElementId elementId =
                RevitTypeConverter.ToElementId(supportId);
            // A missing element and an element that is not a FamilyInstance raise separate
            // InvalidOperationExceptions. Both are raised before any transaction opens, so the
            // model is left unchanged.
            Element supportElement =
                _document.GetElement(elementId)
                    ?? throw new InvalidOperationException(
                        "変更対象の支持材が見つかりませんでした。");
            FamilyInstance? supportInstance =
                supportElement as FamilyInstance;
            if (supportInstance == null)
            {
                throw new InvalidOperationException(
                    "変更対象の要素が支持材ファミリインスタンスではありません。");
            }
            // The current operation type comes from the instance's shape-code text. Text that does
            // not parse yields Unknown, which makes ReadTransferValueFt return null and skips the
            // carry-over.
            SupportOperationTargetTypeEnum currentOperationType =
                ReadCurrentOperationType(
                    supportInstance);
            SupportOperationTargetTypeEnum newOperationType =
                selection.SupportShape.OperationType;
            // The value is read now, while the instance still has its old type. It is written back
            // only after ChangeTypeId and the nested types have been applied.
            double? transferValueFt =
                ReadTransferValueFt(
                    supportInstance,
                    currentOperationType,
                    newOperationType);
            (
                string firstTypeSelectorParameterName,
                string secondTypeSelectorParameterName,
                FamilySymbol steelFamilySymbol,
                FamilySymbol boltFamilySymbol
            ) =
                _supportPartSymbolRepository.Get(
                    selection);
            // The parent family symbol needs the part symbols and the two selector parameter names
            // returned by the part lookup, so it is resolved second. Both lookups run before the
            // transaction, so any exception they raise comes before the document is touched.
            FamilySymbol supportFamilySymbol =
                _supportParentFamilyRepository.Get(
                    selection.SupportShape.ShapeCode,
                    selection.SupportShape.OperationType,
                    firstTypeSelectorParameterName,
                    secondTypeSelectorParameterName,
                    steelFamilySymbol,
                    boltFamilySymbol);
            // If an exception escapes before Commit, disposing the started transaction rolls back
            // every change made inside it.
            using (
                Transaction transaction =
                    new Transaction(
                        _document,
                        "支持材の種類・サイズを変更する")
            )
            {
                transaction.Start();
                // The symbols are activated, and the document regenerated, before the instance is
                // switched to them.
                _familyApplier.ActivateSymbolsIfNeeded(
                    supportFamilySymbol,
                    steelFamilySymbol,
                    boltFamilySymbol);
                _document.Regenerate();
                // Comparing ids skips ChangeTypeId and its extra Regenerate when the parent type
                // stays the same. The nested types below are still applied.
                if (
                    supportInstance.Symbol.Id
                    != supportFamilySymbol.Id
                )
                {
                    supportInstance.ChangeTypeId(
                        supportFamilySymbol.Id);
                    _document.Regenerate();
                }
                // Nested types are applied after the retype, so they are set on the parameters of
                // the parent family now in use.
                _familyApplier.ApplyNestedFamilyTypes(
                    supportInstance,
                    firstTypeSelectorParameterName,
                    secondTypeSelectorParameterName,
                    steelFamilySymbol,
                    boltFamilySymbol);
                // Only the two switches between hanger and ceiling-seismic produce a value. Any
                // other change leaves the lengths as the new type sets them.
                if (transferValueFt.HasValue)
                {
                    ApplyTransferredParameterFt(
                        supportInstance,
                        newOperationType,
                        transferValueFt.Value);
                }
                transaction.Commit();
            }
        }
        /// <summary>
        /// Maps the instance's shape-code text to an operation type, and falls back to Unknown when
        /// the text cannot be turned into a shape.
        /// </summary>
        private static SupportOperationTargetTypeEnum
            ReadCurrentOperationType(
                FamilyInstance supportInstance)
        {
            string shapeCodeTypeText =
                SupportParameterMapper.GetShapeCodeTypeText(
                    supportInstance);
            SupportShapeValueObject? shape =
                SupportShapeValueObject.TryCreate(
                    shapeCodeTypeText);
            return
                shape?.OperationType
                ?? SupportOperationTargetTypeEnum.Unknown;
        }
        /// <summary>
        /// Returns a value to carry only for two switches: hanger to ceiling-seismic returns the
        /// hanger's W2 length, and ceiling-seismic to hanger returns the ceiling-seismic horizontal
        /// steel length. Every other pair, including any pair with Unknown, returns null.
        /// </summary>
        private static double? ReadTransferValueFt(
            FamilyInstance supportInstance,
            SupportOperationTargetTypeEnum currentOperationType,
            SupportOperationTargetTypeEnum newOperationType)
        {
            if (
                currentOperationType
                    == SupportOperationTargetTypeEnum.Hanger
                && newOperationType
                    == SupportOperationTargetTypeEnum.CeilingSeismic
            )
            {
                return
                    SupportParameterMapper.GetHangerW2Ft(
                        supportInstance);
            }
            if (
                currentOperationType
                    == SupportOperationTargetTypeEnum.CeilingSeismic
                && newOperationType
                    == SupportOperationTargetTypeEnum.Hanger
            )
            {
                return
                    SupportParameterMapper
                        .GetHorizontalSteelLengthFt(
                            supportInstance,
                            SupportOperationTargetTypeEnum
                                .CeilingSeismic);
            }
            return null;
        }
        private static void ApplyTransferredParameterFt(
            FamilyInstance supportInstance,
            SupportOperationTargetTypeEnum newOperationType,
            double transferValueFt)
        {
            // The value is held in Revit internal units (feet) and is converted to millimetres for
            // LengthValueObject; for example, 1.5 ft becomes 457.2 mm.
            LengthValueObject value =
                new LengthValueObject(
                    UnitUtils.ConvertFromInternalUnits(
                        transferValueFt,
                        UnitTypeId.Millimeters));
            // Because a value exists, newOperationType here is one of the two types
            // ReadTransferValueFt matched. A hanger target receives the value through its auto
            // horizontal steel length setter.
            if (
                newOperationType
                    == SupportOperationTargetTypeEnum
                        .CeilingSeismic
            )
            {
                SupportParameterMapper
                    .SetSeismicCeilingHorizontalSteelLength(
                        supportInstance,
                        value);
                return;
            }
            if (
                newOperationType
                    == SupportOperationTargetTypeEnum.Hanger
            )
            {
                SupportParameterMapper
                    .SetHangerHorizontalSteelLengthAuto(
                        supportInstance,
                        value);
            }
        }
    }
}
