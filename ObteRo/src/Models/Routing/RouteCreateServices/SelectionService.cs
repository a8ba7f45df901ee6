/*
 * Wraps Revit interactive picking for routing. One method turns a picked planar face or straight
 * grid into a world-space Plane. Another accepts a click only on one of two given preview groups
 * and returns its id and a point, and a third reads the first connector of the current selection.
 * A user cancel during picking returns false rather than propagating.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZalsaRoAddin.ViewModels;

namespace ObteRo.Models.Routing.RouteCreateServices
{
    /// <summary>
    /// UI選択ロジック専門（PickObject のラッパー）。
    /// </summary>
    internal class SelectionService
    {
        /// <summary>
        /// SelectFilter.FaceOrGridSelectionFilter を使用して面または通芯を選択し、
        /// その Plane を返す。
        /// </summary>
        public bool TryPickRefPlanePrecise(Document doc, out Plane plane)
        {
            // The plane is built from the picked point where one is available, so it passes
            // through where the user clicked rather than through the face or grid origin.
            plane = null;
            var uidoc = ObteRo.Utils.RevitApi.Uiapp.ActiveUIDocument;

            Reference pickedRef;
            try
            {
                pickedRef = uidoc.Selection.PickObject(
                    ObjectType.PointOnElement,
                    new ObteRo.SelectFilter.FaceOrGridSelectionFilter(doc),
                    "位置合わせする面 / 通芯 / 参照面を直接クリック");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return false;
            }

            var element = doc.GetElement(pickedRef);
            if (element == null)
                return false;

            if (element.GetGeometryObjectFromReference(pickedRef) is PlanarFace pf)
            {
                // The face normal and origin go through the element's transform from
                // GetWorldTransform, and the normal is re-normalized after that.
                var t         = GetWorldTransform(element);
                var worldNorm = t.OfVector(pf.FaceNormal).Normalize();
                // A zero GlobalPoint is treated as no picked point, and the transformed face
                // origin is used instead.
                var worldPos  = pickedRef.GlobalPoint.IsZeroLength()
                    ? t.OfPoint(pf.Origin)
                    : pickedRef.GlobalPoint;

                plane = Plane.CreateByNormalAndOrigin(worldNorm, worldPos);
                return true;
            }

            if (element is Grid grid)
            {
                if (!(grid.Curve is Line line))
                {
                    TaskDialog.Show("未対応", "円弧グリッドは未対応です。直線の通芯を選択してください。");
                    return false;
                }

                // The plane is vertical and contains the grid line, so its normal is horizontal
                // and perpendicular to the line. Example: a grid along (1,0,0) gives dir × Z =
                // (0,−1,0).
                var dir   = line.Direction.Normalize();
                var right = dir.CrossProduct(XYZ.BasisZ);
                if (right.GetLength() < 1e-9)
                    right = XYZ.BasisZ.CrossProduct(dir);

                // A vertical grid line leaves no horizontal normal, so false is returned.
                if (right.GetLength() < 1e-9)
                    return false;

                // Without a picked point the plane passes through the grid line's midpoint,
                // because Evaluate with normalized parameter 0.5 gives the point halfway along it.
                var worldOrigin = pickedRef.GlobalPoint.IsZeroLength()
                    ? line.Evaluate(0.5, true)
                    : pickedRef.GlobalPoint;

                plane = Plane.CreateByNormalAndOrigin(right.Normalize(), worldOrigin);
                return true;
            }

            // Any element whose picked geometry is not a planar face and that is not a grid gives
            // false.
            return false;
        }

        /// <summary>
        /// 短/長いずれかのプレビューグループを選択し、
        /// 選択されたグループのIDと位置を返す。
        /// </summary>
        public bool TryPickGroupOrMemberWithPoint(
            UIDocument uidoc,
            ElementId groupShortId,
            ElementId groupLongId,
            HashSet<ElementId> idsShort,
            HashSet<ElementId> idsLong,
            string prompt,
            out (ElementId picked, XYZ pt) pick)
        {
            pick = (ElementId.InvalidElementId, XYZ.Zero);

            if (uidoc == null)
                throw new ArgumentNullException(nameof(uidoc));

            if (uidoc.Document == null)
                throw new ArgumentException("UIDocument.Document is null.", nameof(uidoc));

            // Only groupShortId is required; a null or invalid groupLongId means only the short
            // group can be accepted.
            if (groupShortId == null || groupShortId == ElementId.InvalidElementId)
                throw new ArgumentException("groupShortId is invalid.", nameof(groupShortId));

            if (string.IsNullOrWhiteSpace(prompt))
                throw new ArgumentException("prompt is null or empty.", nameof(prompt));

            try
            {
                var filter = new GroupOnlySelectionFilter(groupShortId, groupLongId);

                Reference reference = uidoc.Selection.PickObject(ObjectType.Element, filter, prompt);

                if (reference == null)
                    return false;

                Element element = uidoc.Document.GetElement(reference)
                    ?? throw new InvalidOperationException("Picked reference does not resolve to a valid element.");

                // Only a Group element is accepted, and only if its id equals one of the two given
                // ids; anything else returns false without prompting again.
                if (element is not Group pickedGroup)
                    return false;

                ElementId pickedId = pickedGroup.Id;

                bool isShortMatch = pickedId == groupShortId;
                bool isLongMatch =
                    groupLongId != null &&
                    groupLongId != ElementId.InvalidElementId &&
                    pickedId == groupLongId;

                if (!isShortMatch && !isLongMatch)
                    return false;

                // The group's LocationPoint is preferred, then the clicked point, then the origin.
                XYZ point =
                    (pickedGroup.Location as LocationPoint)?.Point
                    ?? reference.GlobalPoint
                    ?? XYZ.Zero;

                pick = (pickedId, point);
                return true;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// 現在選択中の要素から有効なバス要素のコネクタを取得する。
        /// </summary>
        public bool TryGetSelectedBusductConnector(out Connector busductConnector)
        {
            busductConnector = null;
            var uidoc = ObteRo.Utils.RevitApi.Uiapp.ActiveUIDocument;
            if (uidoc == null) return false;

            var selection = uidoc.Selection.GetElementIds();
            // No active document or an empty selection gives false with a null connector.
            if (selection == null || selection.Count == 0) return false;

            Document doc = uidoc.Document;

            // Returns the first connector of the first selected family instance that has an MEP
            // model with a connector manager. Other selected elements and further connectors are
            // ignored, and "first" follows the ConnectorManager's enumeration order.
            foreach (var elemId in selection)
            {
                if (doc.GetElement(elemId) is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
                {
                    foreach (Connector conn in fi.MEPModel.ConnectorManager.Connectors)
                    {
                        busductConnector = conn;
                        return true;
                    }
                }
            }
            return false;
        }

        // =================================================================
        // 要素の World Transform を取得するヘルパーメソッド
        // =================================================================
        private Transform GetWorldTransform(Element element)
        {
            // RevitLinkInstance is itself an Instance, so it must be tested first to get
            // GetTotalTransform. Elements that are not instances are treated as already in model
            // coordinates, with the identity transform.
            if (element is RevitLinkInstance linkInstance)
            {
                return linkInstance.GetTotalTransform();
            }
            if (element is Instance instance)
            {
                return instance.GetTransform();
            }
            return Transform.Identity;
        }
    }
}
