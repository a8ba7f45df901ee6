/*
 * Finds ceiling-seismic supports whose vertical steel length may need adjusting, and writes new
 * lengths to them. Candidates come from one of two paths. The scope path keeps generic-model
 * family instances of a target shape whose bounding box intersects the box of any scope component.
 * The id path checks explicit ids against the same shape test. Both paths report a support's id
 * together with its location point. SetVerticalSteelLengths writes only lengths that differ from
 * the current value by at least a small tolerance, and regenerates once if anything changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Domain.Ceiling;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Ceiling;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;
namespace ObteRo.Infrastructure.Support
{
    public sealed class SeismicSupportVerticalSteelAdjustmentRepository : ISeismicSupportVerticalSteelAdjustmentRepository
    {
        /// <summary>
        /// Length differences in feet smaller than this are treated as no change, so a requested
        /// length equal to the current one within rounding is not rewritten.
        /// </summary>
        private const double LengthToleranceFt = 3.280839895013123e-05;
        private readonly Document _document;
        public SeismicSupportVerticalSteelAdjustmentRepository(Document document)
        {
            ArgumentNullException.ThrowIfNull(document);
            _document = document;
        }
        public IReadOnlyList<CeilingValueObject>
            GetCeilingCandidates()
        {
            return CeilingCandidateRepository.GetCandidates(_document);
        }
        public IReadOnlyList<(
            ElementIdValueObject SupportId,
            PositionValueObject CenterPosition)
        >
            GetAdjustmentTargetSupports(
                IReadOnlyCollection<ElementIdValueObject>
                    scopeComponentIds)
        {
            ArgumentNullException.ThrowIfNull(
                scopeComponentIds);
            // If the scope yields no boxes (no ids, or no element with a box),
            // FindSeismicCeilingSupportsInScope returns an empty list without querying the
            // document.
            IReadOnlyList<AxisAlignedBoundingBoxValueObject>
                scopeBoundingBoxes =
                    GetScopeBoundingBoxes(
                        scopeComponentIds);
            IReadOnlyList<FamilyInstance> targetSupports =
                FindSeismicCeilingSupportsInScope(
                    scopeBoundingBoxes);
            List<(
                ElementIdValueObject SupportId,
                PositionValueObject Position)
            > result = new();
            foreach (FamilyInstance targetSupport in targetSupports)
            {
                // Supports placed without a LocationPoint are dropped by TryAppendSupportPosition,
                // so the result can hold fewer entries than targetSupports.
                TryAppendSupportPosition(targetSupport, result);
            }
            return result;
        }
        public IReadOnlyList<(
            ElementIdValueObject SupportId,
            PositionValueObject CenterPosition)
        >
            GetAdjustmentTargetSupportsByIds(
                IReadOnlyCollection<ElementIdValueObject>
                    supportIds)
        {
            ArgumentNullException.ThrowIfNull(
                supportIds);
            List<(
                ElementIdValueObject SupportId,
                PositionValueObject Position)
            > result = new();
            foreach (
                ElementIdValueObject supportId
                    in supportIds)
            {
                // Ids that are missing or do not refer to a FamilyInstance are skipped silently,
                // as are instances whose shape is not a vertical-steel target. Unlike the scope
                // path, this path makes no category check and no bounding-box check.
                if (
                    _document.GetElement(
                        RevitTypeConverter.ToElementId(
                            supportId)) is not FamilyInstance instance
                )
                {
                    continue;
                }
                if (!IsSupportTargetShape(instance))
                {
                    continue;
                }
                TryAppendSupportPosition(
                    instance,
                    result);
            }
            return result;
        }
        /// <summary>
        /// Returns the ids actually changed, in input order. The method changes the model without
        /// starting a transaction, so it must be called while a caller's transaction is open.
        /// </summary>
        public IReadOnlyList<ElementIdValueObject>
            SetVerticalSteelLengths(
                IReadOnlyList<(
                    ElementIdValueObject SupportId,
                    double LengthFt)
                >
                    adjustments)
        {
            ArgumentNullException.ThrowIfNull(
                adjustments);
            List<ElementIdValueObject> updatedSupportIds = new();
            foreach (
                (
                    ElementIdValueObject supportId,
                    double lengthFt
                )
                in adjustments
            )
            {
                if (
                    _document.GetElement(
                        RevitTypeConverter.ToElementId(
                            supportId)) is not FamilyInstance instance
                )
                {
                    continue;
                }
                double? currentLengthFt =
                    SupportParameterMapper.GetVerticalSteelLengthFt(
                        instance);
                // An instance whose current length cannot be read is skipped. For example, a
                // request of 2.0 ft against a current 2.00001 ft differs by 0.00001, which is
                // below the tolerance, so nothing is written.
                if (
                    !currentLengthFt.HasValue
                    || Math.Abs(
                        lengthFt
                        - currentLengthFt.Value)
                    < LengthToleranceFt
                )
                {
                    continue;
                }
                bool updated =
                    SupportParameterMapper.SetVerticalSteelLengthFt(
                        instance,
                        lengthFt);
                // An id is recorded only when the setter reports success. A failed write neither
                // appears in the result nor counts toward the regenerate.
                if (updated)
                {
                    updatedSupportIds.Add(supportId);
                }
            }
            // Regenerate runs once, after all writes, and only when at least one value changed.
            // Geometry derived from the new lengths is therefore current when the method returns.
            if (updatedSupportIds.Count > 0)
            {
                _document.Regenerate();
            }
            return updatedSupportIds;
        }
        private static void TryAppendSupportPosition(
            FamilyInstance instance,
            List<(
                ElementIdValueObject SupportId,
                PositionValueObject Position)
            >
                result)
        {
            // The position reported is the instance's location point, taken as is. Instances
            // located by a curve, or with no location, are skipped.
            if (instance.Location is not LocationPoint locationPoint)
            {
                return;
            }
            result.Add(
                (
                    RevitTypeConverter.ToElementIdValueObject(
                        instance.Id),
                    RevitTypeConverter.ToPositionValueObject(
                        locationPoint.Point)
                )
            );
        }
        private List<AxisAlignedBoundingBoxValueObject>
            GetScopeBoundingBoxes(
                IReadOnlyCollection<ElementIdValueObject>
                    scopeComponentIds)
        {
            List<AxisAlignedBoundingBoxValueObject>
                scopeBoundingBoxes = new();
            foreach (
                ElementIdValueObject scopeComponentId
                    in scopeComponentIds)
            {
                Element? element =
                    _document.GetElement(
                        RevitTypeConverter.ToElementId(
                            scopeComponentId));
                if (element == null)
                {
                    continue;
                }
                AxisAlignedBoundingBoxValueObject?
                    boundingBox =
                        ElementBoundingBoxHelper
                            .TryGetAxisAlignedBoundingBox(
                                element);
                if (boundingBox == null)
                {
                    continue;
                }
                scopeBoundingBoxes.Add(
                    boundingBox);
            }
            return scopeBoundingBoxes;
        }
        /// <summary>
        /// Scans every generic-model FamilyInstance in the document. The shape check runs before
        /// the bounding box is read. A candidate is kept when its box intersects at least one scope
        /// box; overlap is enough, and containment is not required.
        /// </summary>
        private List<FamilyInstance>
            FindSeismicCeilingSupportsInScope(
                IReadOnlyList<AxisAlignedBoundingBoxValueObject>
                    scopeBoundingBoxes)
        {
            List<FamilyInstance>
                seismicCeilingSupports = new();
            if (scopeBoundingBoxes.Count == 0)
            {
                return seismicCeilingSupports;
            }
            FilteredElementCollector collector =
                new FilteredElementCollector(
                    _document)
                    .OfClass(typeof(FamilyInstance))
                    .OfCategory(
                        BuiltInCategory
                            .OST_GenericModel);
            IEnumerable<FamilyInstance> familyInstances =
                collector
                    .Cast<FamilyInstance>();
            foreach (
                FamilyInstance candidateInstance
                    in familyInstances)
            {
                if (!IsSupportTargetShape(candidateInstance))
                {
                    continue;
                }
                AxisAlignedBoundingBoxValueObject?
                    candidateBoundingBox =
                        ElementBoundingBoxHelper
                            .TryGetAxisAlignedBoundingBox(
                                candidateInstance);
                if (candidateBoundingBox == null)
                {
                    continue;
                }
                bool overlapsScope =
                    scopeBoundingBoxes.Any(
                        scopeBoundingBox =>
                            candidateBoundingBox.Intersects(
                                scopeBoundingBox));
                if (!overlapsScope)
                {
                    continue;
                }
                seismicCeilingSupports.Add(
                    candidateInstance);
            }
            return seismicCeilingSupports;
        }
        private static bool IsSupportTargetShape(
            FamilyInstance instance)
        {
            string shapeCodeTypeText =
                SupportParameterMapper.GetShapeCodeTypeText(
                    instance);
            // TryCreate returns null for shape text it cannot parse, and the comparison with true
            // turns that null into false.
            return SupportShapeValueObject
                    .TryCreate(
                        shapeCodeTypeText)
                    ?.IsTargetForVerticalSteelAdjustment
                == true;
        }
    }
}
