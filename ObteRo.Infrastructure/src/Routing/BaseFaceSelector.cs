/*
 * Lets the user click a point on a planar face of given busduct elements and returns that face's
 * world-space normal together with the clicked point. Faces whose normal is not parallel to any
 * allowed direction are refused while picking. During the pick, the target elements get a graphic
 * override in the active view; their prior overrides are backed up first and written back
 * afterwards. SelectBaseFace normally applies and restores this highlight around a single pick.
 * After the public ApplyHighlight, it instead leaves the override in place until RestoreHighlight
 * is called, so several picks can share one highlight. Each override change is committed in its
 * own transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Face;
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Infrastructure.Routing
{
    public class BaseFaceSelector : IBaseFaceSelector
    {
        private readonly UIDocument _uiDocument;

        // ★ AppCommand側でHighlight管理している時はtrue
        private bool _isExternalHighlightApplied = false;

        /// <summary>
        /// Holds each highlighted element's previous override, keyed by id. The public
        /// ApplyHighlight fills it, and RestoreHighlight writes it back and clears it. It is null
        /// whenever no external highlight is active.
        /// </summary>
        private Dictionary<ElementId, OverrideGraphicSettings>? _highlightBackup;
        /// <summary>
        /// Holds the ids highlighted by the public ApplyHighlight; it is set and cleared together
        /// with the backup.
        /// </summary>
        private HashSet<ElementId>? _highlightedIds;

        public BaseFaceSelector(UIDocument uiDocument)
        {
            ArgumentNullException.ThrowIfNull(uiDocument);

            _uiDocument = uiDocument;
        }

        // =========================================================
        // 基準面選択（Highlight込み）
        // =========================================================
        public FaceValueObject? SelectBaseFace(
            IReadOnlyList<RoutingBusductEntity> ductEntities,
            IReadOnlyList<DirectionValueObject> allowedNormalDirections)
        {
            ArgumentNullException.ThrowIfNull(ductEntities);
            ArgumentNullException.ThrowIfNull(allowedNormalDirections);

            // An empty duct list returns null before the direction check, so an empty list with no
            // allowed directions still gives null rather than an exception.
            if (ductEntities.Count == 0)
            {
                return null;
            }

            // With no allowed direction, the selection filter would refuse every face, so this
            // case is rejected before any highlight or pick starts.
            if (allowedNormalDirections.Count == 0)
            {
                throw new ArgumentException(
                    "許容方向が1つ以上必要です。",
                    nameof(allowedNormalDirections));
            }

            var document = _uiDocument.Document;

            // Domain ids are turned into Revit ElementIds, and duplicate ducts collapse into one
            // entry in the set.
            var targetIds = ductEntities
                .Select(d => new ElementId(d.Id.Value))
                .ToHashSet();

            // ★重要：外部Highlight運用ならApply/Restoreしない
            if (_isExternalHighlightApplied)
            {
                // The flag is set only by the public ApplyHighlight, so here the caller owns the
                // override and must still call RestoreHighlight afterwards.
                return SelectBaseFaceCore(document, targetIds, allowedNormalDirections);
            }

            // 通常運用（自分でHighlight）
            return SelectWithHighlight(targetIds, allowedNormalDirections);
        }

        // =========================================================
        // 外部からHighlight適用
        // =========================================================
        public void ApplyHighlight(IReadOnlyList<RoutingBusductEntity> ductEntities)
        {
            ArgumentNullException.ThrowIfNull(ductEntities);

            // An empty list returns without setting the flag, so later SelectBaseFace calls keep
            // highlighting and restoring on their own.
            if (ductEntities.Count == 0)
            {
                return;
            }

            var document = _uiDocument.Document;
            var view = document.ActiveView;

            _highlightedIds = ductEntities
                .Select(d => new ElementId(d.Id.Value))
                .ToHashSet();

            // backup保持
            _highlightBackup = new Dictionary<ElementId, OverrideGraphicSettings>();
            // Overrides are read before anything changes, so RestoreHighlight can put back exactly
            // what each element had.
            foreach (var id in _highlightedIds)
            {
                _highlightBackup[id] = view.GetElementOverrides(id);
            }

            ApplyHighlight(document, view, _highlightedIds);

            // フラグON
            _isExternalHighlightApplied = true;
        }

        // =========================================================
        // 外部からHighlight解除
        // =========================================================
        public void RestoreHighlight()
        {
            // Without a prior ApplyHighlight this does nothing, so a second call is harmless.
            if (!_isExternalHighlightApplied || _highlightBackup == null)
            {
                return;
            }

            var document = _uiDocument.Document;
            var view = document.ActiveView;

            RestoreHighlight(document, view, _highlightBackup);

            // Clearing the stored state and the flag returns SelectBaseFace to highlighting around
            // each pick.
            _highlightBackup = null;
            _highlightedIds = null;

            // フラグOFF
            _isExternalHighlightApplied = false;
        }

        // =========================================================
        // 従来Highlight運用
        // =========================================================
        private FaceValueObject? SelectWithHighlight(
            HashSet<ElementId> targetIds,
            IReadOnlyList<DirectionValueObject> allowedNormalDirections)
        {
            var document = _uiDocument.Document;
            var view = document.ActiveView;

            // The backup is taken before the highlight transaction, so the finally block can
            // restore the original overrides.
            var backup = new Dictionary<ElementId, OverrideGraphicSettings>();

            foreach (var id in targetIds)
            {
                backup[id] = view.GetElementOverrides(id);
            }

            // The restore in finally runs whether the pick returns a face, returns null on cancel,
            // or throws.
            try
            {
                ApplyHighlight(document, view, targetIds);

                return SelectBaseFaceCore(
                    document,
                    targetIds,
                    allowedNormalDirections);
            }
            finally
            {
                RestoreHighlight(document, view, backup);
            }
        }

        // =========================================================
        // 共通Highlight処理
        // =========================================================
        private static void ApplyHighlight(
            Document document,
            View view,
            HashSet<ElementId> targetIds)
        {
            // Each of the two helpers commits its own transaction, so the highlight is already in
            // the document before picking starts, and the restore is a separate committed step.
            var settings = BuildHighlightSettings();

            using var tx = new Transaction(
                document,
                "Apply Highlight");

            tx.Start();

            foreach (var id in targetIds)
            {
                view.SetElementOverrides(id, settings);
            }

            tx.Commit();
        }

        private static void RestoreHighlight(
            Document document,
            View view,
            Dictionary<ElementId, OverrideGraphicSettings> backup)
        {
            using var tx = new Transaction(
                document,
                "Restore Highlight");

            tx.Start();

            foreach (var pair in backup)
            {
                view.SetElementOverrides(pair.Key, pair.Value);
            }

            tx.Commit();
        }

        /// <summary>
        /// Thick projection lines, 30 percent surface transparency and a fixed RGB line colour mark
        /// the target elements.
        /// </summary>
        private static OverrideGraphicSettings BuildHighlightSettings()
        {
            var settings = new OverrideGraphicSettings();

            settings.SetProjectionLineWeight(8);
            settings.SetSurfaceTransparency(30);
            settings.SetProjectionLineColor(new Color(
                199,
                21,
                133));

            return settings;
        }

        // =========================================================
        // 実際の基準面選択
        // =========================================================
        private FaceValueObject? SelectBaseFaceCore(
            Document document,
            HashSet<ElementId> targetIds,
            IReadOnlyList<DirectionValueObject> allowedNormalDirections)
        {
            Reference selectedReference;

            try
            {
                // PointOnElement picking yields a reference that carries both the face and the
                // clicked point. The filter limits hovering to planar faces of the target elements
                // whose normal is allowed.
                selectedReference = _uiDocument.Selection.PickObject(
                    ObjectType.PointOnElement,
                    new FaceOfElementsSelectionFilter(
                        document,
                        targetIds,
                        allowedNormalDirections),
                    "ストレッチ元の基準面の『合わせたい位置』をクリック");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pressing Escape surfaces as OperationCanceledException, which is turned into a
                // null result.
                return null;
            }

            var element = document.GetElement(selectedReference);

            // The reference is resolved again here, and null is returned if either the element or
            // its planar face cannot be obtained.
            if (element == null)
            {
                return null;
            }

            if (element.GetGeometryObjectFromReference(
                    selectedReference)
                is not PlanarFace planarFace)
            {
                return null;
            }

            // The face normal is mapped through the instance transform into world coordinates. The
            // filter does the same mapping, so the normal returned here matches the one that was
            // accepted.
            var normal = GetWorldTransform(element)
                .OfVector(planarFace.FaceNormal)
                .Normalize();

            // The position is the exact clicked point from GlobalPoint, not a corner or centre of
            // the face.
            var position = GeometryConverter
                .ToPositionValueObject(selectedReference.GlobalPoint);

            return new FaceValueObject(
                GeometryConverter.ToDirectionValueObject(normal),
                position);
        }

        /// <summary>
        /// Elements that are not instances are treated as already being in world coordinates.
        /// </summary>
        private static Transform GetWorldTransform(Element element)
        {
            return element is Autodesk.Revit.DB.Instance instance
                ? instance.GetTransform()
                : Transform.Identity;
        }

        // =========================================================
        // Selection Filter
        // =========================================================
        private sealed class FaceOfElementsSelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// The filter keeps the caller's id set and direction list as given. It restricts the
            /// pick to target elements and, for each reference, to planar faces whose world normal
            /// is parallel to an allowed direction.
            /// </summary>
            private readonly Document _document;
            private readonly HashSet<ElementId> _targetIds;
            private readonly IReadOnlyList<DirectionValueObject> _allowedDirections;

            public FaceOfElementsSelectionFilter(
                Document document,
                HashSet<ElementId> targetIds,
                IReadOnlyList<DirectionValueObject> allowedDirections)
            {
                _document = document;
                _targetIds = targetIds;
                _allowedDirections = allowedDirections;
            }

            public bool AllowElement(Element element)
            {
                // Any element outside the target set cannot be hovered at all.
                return _targetIds.Contains(element.Id);
            }

            public bool AllowReference(
                Reference? reference,
                XYZ position)
            {
                if (reference == null)
                {
                    return false;
                }

                var element = _document.GetElement(reference);

                if (element == null ||
                    !_targetIds.Contains(element.Id))
                {
                    return false;
                }

                if (element.GetGeometryObjectFromReference(
                        reference)
                    is not PlanarFace planarFace)
                {
                    return false;
                }

                var normal = GetWorldTransform(element)
                    .OfVector(planarFace.FaceNormal)
                    .Normalize();

                var parsedNormal =
                    GeometryConverter.ToDirectionValueObject(normal);

                // A face passes as soon as one allowed direction is parallel to its normal. For
                // example, with (0,0,1) allowed, a top face with normal (0,0,1) passes and a side
                // face with normal (1,0,0) is refused.
                foreach (var allowed in _allowedDirections)
                {
                    if (parsedNormal.IsParallelTo(allowed))
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }
}
