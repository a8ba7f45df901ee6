/*
 * Lets the user click a point on one of the given scope components and turns the click into a
 * support entity ready for placement. The entity holds the clicked element's id and the global
 * point that was clicked. A nested selection filter allows only elements whose id values appear in
 * the scope list, and Esc returns null.
 */
namespace ObteRo.Infrastructure.Support;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Domain.SystemComponent;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 支持材配置点を選択する。
/// </summary>
public sealed class SeismicSupportPlacementPointSelector : ISupportComponentPickSelector
{
    private readonly UIDocument _uiDocument;

    public SeismicSupportPlacementPointSelector(UIDocument uiDocument)
    {
        ArgumentNullException.ThrowIfNull(uiDocument);
        _uiDocument = uiDocument;
    }

    /// <inheritdoc />
    public SupportEntity? PickForPlacement(IReadOnlyList<SeismicSystemComponentEntity> scopeComponents)
    {
        ArgumentNullException.ThrowIfNull(scopeComponents);
        // The set drops duplicate ids. An empty scope leaves nothing selectable.
        var selectableIds = new HashSet<ElementIdValueObject>(
            scopeComponents.Select(c => c.ElementId));

        try
        {
            var selectionFilter = new SupportPlacementSelectionFilter(selectableIds);
            // PointOnElement makes the returned reference carry the clicked GlobalPoint that is
            // used below.
            Reference reference = _uiDocument.Selection.PickObject(
                ObjectType.PointOnElement,
                selectionFilter,
                "支持材を配置する位置をクリックしてください。Escキーで終了します。");

            PositionValueObject pt = GeometryConverter.ToPositionValueObject(reference.GlobalPoint);
            var componentId = new ElementIdValueObject(reference.ElementId.Value);
            return SupportEntity.CreateForPlacement(componentId, pt);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return null;
        }
    }

    private sealed class SupportPlacementSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// The ids are kept as raw long values so they can be compared directly with
        /// element.Id.Value.
        /// </summary>
        private readonly HashSet<long> _selectableComponentIds;

        public SupportPlacementSelectionFilter(IReadOnlyCollection<ElementIdValueObject> selectableComponentIds)
        {
            var allowData = new HashSet<long>();
            foreach (long componentId in selectableComponentIds.Select(componentId => componentId.Value))
            {
                allowData.Add(componentId);
            }

            _selectableComponentIds = allowData;
        }

        /// <inheritdoc />
        public bool AllowElement(Element element)
        {
            if (element is null)
            {
                return false;
            }

            return _selectableComponentIds.Contains(element.Id.Value);
        }

        /// <summary>
        /// Any non-null reference on an allowed element is accepted, so the click can land anywhere
        /// on that element.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return reference != null;
        }
    }
}
