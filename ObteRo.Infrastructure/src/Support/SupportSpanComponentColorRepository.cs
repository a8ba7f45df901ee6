/*
 * Colors span components in a view through per-element graphic overrides and can undo the
 * coloring. ApplyColors first restores any earlier coloring, then records each element's original
 * override and the view id, and sets a solid fill pattern in the requested color with 30 percent
 * surface transparency. RestoreColors writes the saved overrides back to the view used when
 * applying, or to the active view if that view no longer exists, and then clears its state. The
 * saved state lives in this instance, so restoring only works through the same object that applied
 * the colors; both methods change view overrides, which Revit allows only inside an open
 * transaction.
 */
using System;
using System.Collections.Generic;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Converters;

namespace ObteRo.Infrastructure.Support
{
    public sealed class SupportSpanComponentColorRepository : ISupportSpanComponentColorRepository
    {
        /// <summary>
        /// Percentage passed to SetSurfaceTransparency, where 0 is opaque.
        /// </summary>
        private const int SurfaceTransparencyPercent = 30;

        private readonly Autodesk.Revit.DB.Document _document;
        /// <summary>
        /// Maps each colored element to the override it had before coloring; since ApplyColors
        /// restores and clears first, it only holds entries from the latest apply.
        /// </summary>
        private readonly Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.OverrideGraphicSettings> _originalOverrides;
        /// <summary>
        /// Looked up lazily on first use and then reused for the lifetime of this instance.
        /// </summary>
        private Autodesk.Revit.DB.ElementId _solidFillPatternId = Autodesk.Revit.DB.ElementId.InvalidElementId;
        /// <summary>
        /// Id of the view that received the last apply; it is InvalidElementId when nothing is
        /// currently applied.
        /// </summary>
        private Autodesk.Revit.DB.ElementId _appliedViewId = Autodesk.Revit.DB.ElementId.InvalidElementId;

        public SupportSpanComponentColorRepository(Autodesk.Revit.DB.Document document)
        {
            ArgumentNullException.ThrowIfNull(document);
            _document = document;
            _originalOverrides = new Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.OverrideGraphicSettings>();
        }

        /// <summary>
        /// An empty map only undoes the previous coloring. With no active view nothing is colored,
        /// and ids that no longer resolve to an element are skipped.
        /// </summary>
        public void ApplyColors(
            IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> componentColors)
        {
            ArgumentNullException.ThrowIfNull(componentColors);
            // RestoreColors ignores its argument and restores every element saved by the previous
            // apply, so a new set of colors fully replaces the old one.
            RestoreColors(componentColors);
            if (componentColors.Count == 0)
            {
                return;
            }

            Autodesk.Revit.DB.View? view = ResolveViewForApply();
            if (view == null)
            {
                return;
            }

            Autodesk.Revit.DB.ElementId solidFillPatternId = ResolveSolidFillPatternId();
            foreach (KeyValuePair<ElementIdValueObject, RgbColorValueObject> entry in componentColors)
            {
                Autodesk.Revit.DB.ElementId elementId = RevitTypeConverter.ToElementId(entry.Key);
                if (_document.GetElement(elementId) == null)
                {
                    continue;
                }

                // Records the pre-color override only the first time an element id is seen, so an
                // id repeated after conversion does not save an already colored override as its
                // original.
                if (!_originalOverrides.TryGetValue(elementId, out Autodesk.Revit.DB.OverrideGraphicSettings original))
                {
                    original = view.GetElementOverrides(elementId);
                    _originalOverrides[elementId] = original;
                }

                Autodesk.Revit.DB.OverrideGraphicSettings colored = BuildOverride(original, entry.Value, solidFillPatternId);
                view.SetElementOverrides(elementId, colored);
            }
        }

        /// <summary>
        /// Returns at once if nothing was saved. If no view can be resolved, the saved state is
        /// dropped without writing anything back.
        /// </summary>
        public void RestoreColors(
            IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> componentColors)
        {
            ArgumentNullException.ThrowIfNull(componentColors);
            if (_originalOverrides.Count == 0)
            {
                return;
            }

            Autodesk.Revit.DB.View? view = ResolveViewForRestore();
            if (view == null)
            {
                _originalOverrides.Clear();
                _appliedViewId = Autodesk.Revit.DB.ElementId.InvalidElementId;
                return;
            }

            foreach (KeyValuePair<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.OverrideGraphicSettings> item in _originalOverrides)
            {
                // Elements deleted since coloring are skipped; their saved entries are still
                // cleared below.
                if (_document.GetElement(item.Key) == null)
                {
                    continue;
                }

                view.SetElementOverrides(item.Key, item.Value);
            }

            _originalOverrides.Clear();
            _appliedViewId = Autodesk.Revit.DB.ElementId.InvalidElementId;
        }

        private Autodesk.Revit.DB.View? ResolveViewForApply()
        {
            Autodesk.Revit.DB.View? activeView = _document.ActiveView;
            if (activeView == null)
            {
                return null;
            }

            _appliedViewId = activeView.Id;
            return activeView;
        }

        /// <summary>
        /// When the stored view is gone, the active view is used, which can differ from the view
        /// that was colored.
        /// </summary>
        private Autodesk.Revit.DB.View? ResolveViewForRestore()
        {
            if (_appliedViewId != Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
                if (_document.GetElement(_appliedViewId) is Autodesk.Revit.DB.View appliedView)
                {
                    return appliedView;
                }
            }

            return _document.ActiveView;
        }

        /// <summary>
        /// Takes the first solid-fill pattern in collector order. If there is none it throws, so
        /// ApplyColors fails before setting any override.
        /// </summary>
        private Autodesk.Revit.DB.ElementId ResolveSolidFillPatternId()
        {
            if (_solidFillPatternId != Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
                return _solidFillPatternId;
            }

            foreach (Autodesk.Revit.DB.FillPatternElement fillPatternElement in new Autodesk.Revit.DB.FilteredElementCollector(_document)
                         .OfClass(typeof(Autodesk.Revit.DB.FillPatternElement)))
            {
                Autodesk.Revit.DB.FillPattern pattern = fillPatternElement.GetFillPattern();
                if (pattern != null && pattern.IsSolidFill)
                {
                    _solidFillPatternId = fillPatternElement.Id;
                    break;
                }
            }

            if (_solidFillPatternId == Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
                throw new InvalidOperationException("ソリッド塗りつぶしパターンが見つからないため、色付けを適用できません。");
            }

            return _solidFillPatternId;
        }

        /// <summary>
        /// Starts from a copy of the original settings so other overrides such as line settings are
        /// kept; only the surface foreground pattern, its color and the transparency are changed.
        /// </summary>
        private static Autodesk.Revit.DB.OverrideGraphicSettings BuildOverride(
            Autodesk.Revit.DB.OverrideGraphicSettings original,
            RgbColorValueObject color,
            Autodesk.Revit.DB.ElementId solidFillPatternId)
        {
            Autodesk.Revit.DB.Color revitColor = new Autodesk.Revit.DB.Color(color.R, color.G, color.B);
            Autodesk.Revit.DB.OverrideGraphicSettings colored = new Autodesk.Revit.DB.OverrideGraphicSettings(original);

            if (solidFillPatternId != Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
                colored.SetSurfaceForegroundPatternId(solidFillPatternId);
                colored.SetSurfaceForegroundPatternColor(revitColor);
            }

            colored.SetSurfaceTransparency(SurfaceTransparencyPercent);
            return colored;
        }
    }
}
