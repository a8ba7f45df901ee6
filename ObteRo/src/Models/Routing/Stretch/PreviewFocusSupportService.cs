/*
 * Decides which Revit family instances lie within a tolerance of a focus polyline and lists those
 * that may be removed. Elements with a straight location line are tested by line-to-segment
 * distance, and others by a representative point, both through StretchGeometry.
 * CollectDeletablesAlongPolyline applies that test to each connector and busduct held by the two
 * factories. It skips ids in a protect set, which GetAnchorProtectIds builds from the stretch's
 * end connectors.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using ObteRo.Models.StructuralComponent;

namespace ObteRo.Models.Routing.Stretch
{
    /// <summary>
    /// プレビューモードにおける「フォーカスコリドー（影響を受ける帯状領域）」の判定と、
    /// コリドー内に属する部品(ElementId)の列挙を担当するサービス。
    /// </summary>
    internal class PreviewFocusSupportService
    {
        private readonly BusDuctFactory _busDuctFactory;
        private readonly ConnectorFactory _connectorFactory;
        private readonly StretchGeometry _geometryService;

        public PreviewFocusSupportService(
            BusDuctFactory busDuctFactory,
            ConnectorFactory connectorFactory,
            StretchGeometry geom)
        {
            _busDuctFactory = busDuctFactory;
            _connectorFactory = connectorFactory;
            _geometryService = geom;
        }

        /// <summary>
        /// 部品の代表点とフォーカスポリライン間の最短距離が
        /// <paramref name="toleranceFeet"/> 以下かどうかを判定します。
        /// </summary>
        private bool IsNearPolyline(FamilyInstance familyInstance, IList<XYZ> polyline, double toleranceFeet)
        {
            // With no usable polyline every instance counts as near, matching the rule in
            // IntersectsFocusCorridor.
            if (polyline == null || polyline.Count < 2)
            {
                return true;
            }

            var rep = _geometryService.GetRepPoint(familyInstance);
            // Each consecutive vertex pair forms one segment; the first segment within tolerance
            // ends the search.
            for (int i = 0; i < polyline.Count - 1; i++)
            {
                if (_geometryService.DistPointToSeg(rep, polyline[i], polyline[i + 1]) <= toleranceFeet)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 部品の軸線がフォーカスポリラインから <paramref name="toleranceFeet"/> 以内かを判定します。
        /// </summary>
        public bool IntersectsFocusCorridor(FamilyInstance familyInstance, IList<XYZ> focusPolyline, double toleranceFeet)
        {
            if (focusPolyline == null || focusPolyline.Count < 2)
            {
                // フォーカスコリドーが無い場合は常に true
                return true;
            }

            var lc = familyInstance.Location as LocationCurve;
            // Only a straight LocationCurve is measured along its length; arcs and other curves,
            // and point-located parts, fall through to the representative-point test.
            if (lc?.Curve is Line line)
            {
                for (int i = 0; i < focusPolyline.Count - 1; i++)
                {
                    double dist = _geometryService.MinDistanceLineToSegment(line, focusPolyline[i], focusPolyline[i + 1]);
                    if (dist <= toleranceFeet)
                    {
                        return true;
                    }
                }
                return false;
            }

            // 直線を持たない部品は代表点で判定する
            return IsNearPolyline(familyInstance, focusPolyline, toleranceFeet);
        }

        /// <summary>
        /// ストレッチ終端アンカー(移動対象に残る上下接続点)が属する
        /// 既存部品の ElementId を取得します。
        /// </summary>
        public HashSet<ElementId> GetAnchorProtectIds(ConnectorBase upLast, ConnectorBase dnLast)
        {
            var protectIds = new HashSet<ElementId>();

            // A null connector base or connector is skipped; if both owners are the same instance,
            // the set holds its id once.
            if (upLast?.SecondaryConnector?.Owner is FamilyInstance upLastFamilyInstance)
            {
                protectIds.Add(upLastFamilyInstance.Id);
            }

            if (dnLast?.PrimaryConnector?.Owner is FamilyInstance dnLastFamilyInstance)
            {
                protectIds.Add(dnLastFamilyInstance.Id);
            }

            return protectIds;
        }

        /// <summary>
        /// フォーカスポリラインに近接し、かつ保護IDセットに含まれない
        /// 既存部品の ElementId を列挙します。
        /// </summary>
        public List<ElementId> CollectDeletablesAlongPolyline(IList<XYZ> polyline, HashSet<ElementId> protectIds, double tolFt)
        {
            var deletables = new List<ElementId>();
            // Unlike the corridor test, a missing polyline yields nothing to delete rather than
            // everything.
            if (polyline == null || polyline.Count < 2) return deletables;

            // Connectors are scanned before busducts, so connector ids come first in the result.
            foreach (var connectorBase in _connectorFactory.Connectors)
            {
                var familyInstance = connectorBase.FamilyInstance;
                if (familyInstance != null && !protectIds.Contains(familyInstance.Id) && IntersectsFocusCorridor(familyInstance, polyline, tolFt))
                {
                    deletables.Add(familyInstance.Id);
                }
            }

            foreach (var busDuctComponent in _busDuctFactory.BusDucts)
            {
                var familyInstance = busDuctComponent.FamilyInstance;
                if (familyInstance != null && !protectIds.Contains(familyInstance.Id) && IntersectsFocusCorridor(familyInstance, polyline, tolFt))
                {
                    deletables.Add(familyInstance.Id);
                }
            }

            return deletables;
        }
    }
}
