/*
 * Lets the user pick one support element for a type change, with the pick limited by a selection
 * filter built from the bounding boxes of the scope components. PickSupportForTypeChange first
 * turns the scope ids into boxes with BuildScopeBoundingBoxes. It then runs an interactive
 * single-element pick and returns the picked id, or null when the user cancels.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;
namespace ObteRo.Infrastructure.Support
{
    public sealed class SeismicSupportTypeChangeSelector
        : ISupportTypeChangeSelector
    {
        private readonly UIDocument _uiDocument;
        private readonly Document _document;
        public SeismicSupportTypeChangeSelector(
            UIDocument uiDocument,
            Document document)
        {
            System.ArgumentNullException.ThrowIfNull(uiDocument);
            System.ArgumentNullException.ThrowIfNull(document);
            _uiDocument = uiDocument;
            _document = document;
        }
        public ElementIdValueObject?
            PickSupportForTypeChange(
                IReadOnlyCollection<ElementIdValueObject>
                    scopeComponentIds)
        {
            System.ArgumentNullException.ThrowIfNull(
                scopeComponentIds);
            // The boxes are computed once, before the pick starts, and handed to the filter.
            List<AxisAlignedBoundingBoxValueObject>
                scopeBoundingBoxes =
                    BuildScopeBoundingBoxes(
                        scopeComponentIds);
            try
            {
                ScopedSupportSelectionFilter filter =
                    new ScopedSupportSelectionFilter(
                        scopeBoundingBoxes);
                Reference reference =
                    _uiDocument.Selection.PickObject(
                        ObjectType.Element,
                        filter,
                        "変更する支持材を選択してください。Escキーで終了します。");
                // Only the element id of the picked reference is returned; the pick point is
                // discarded.
                return
                    RevitTypeConverter.ToElementIdValueObject(
                        reference.ElementId);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pressing Esc makes PickObject throw OperationCanceledException. It is turned
                // into null, so callers treat cancellation as nothing picked rather than as an
                // error.
                return null;
            }
        }
        /// <summary>
        /// Ids whose element no longer exists, and elements that yield no axis-aligned box, are
        /// skipped. The result can therefore be shorter than the input, or empty.
        /// </summary>
        private List<AxisAlignedBoundingBoxValueObject>
            BuildScopeBoundingBoxes(
                IReadOnlyCollection<ElementIdValueObject>
                    scopeComponentIds)
        {
            List<AxisAlignedBoundingBoxValueObject> result =
                new List<AxisAlignedBoundingBoxValueObject>();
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
                AxisAlignedBoundingBoxValueObject? boundingBox =
                    ElementBoundingBoxHelper
                        .TryGetAxisAlignedBoundingBox(
                            element);
                if (boundingBox != null)
                {
                    result.Add(boundingBox);
                }
            }
            return result;
        }
    }
}
