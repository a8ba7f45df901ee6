/*
 * Places a PB family instance on a PJ. CreatePbInstance chooses the SS-T or E-BD PB family and
 * default type from the load's BusSpec and makes sure the symbol is active. It then takes three
 * things from the PJ: the PB connector that faces most nearly downward (its origin is the
 * location), a planar face of the PJ geometry (the host), and a non-PB connector (its BasisZ is
 * the reference direction). It creates the face-hosted instance and forces サービススペース to 0. Finally
 * it gives the load the new id and applies the PB type. A missing connector or face throws
 * InvalidOperationException. Because it creates elements, it must run inside an open Revit
 * transaction.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Services.VoltageDropCalculation
{
    internal class PbCreationService : IPbCreationService
    {
        private readonly IPbTypeApplyService _pbTypeApplyService;

        // 定数
        private const string EbdPbFamilyName = "E-BD_PB";
        private const string SstPbFamilyName = "SS-T_PB";
        /// <summary>
        /// These names pair with the families above and go to GetOrLoadFamilySymbol as the type to
        /// load or find.
        /// </summary>
        private const string EbdDefaultPbTypeName = "PXE 3P 225AF";
        private const string SstDefaultPbTypeName = "PIS 3P MCCB 400AF";

        public PbCreationService(IPbTypeApplyService pbTypeApplyService)
        {
            _pbTypeApplyService = pbTypeApplyService;
        }

        /// <summary>
        /// PJの「PB」コネクタにPBを配置する
        /// </summary>
        public FamilyInstance CreatePbInstance(Document doc, LoadModel load, FamilyInstance pjInstance)
        {
            // A load with no terminal part or BusSpec gets an empty string, so both name lookups
            // still return a value, and the E-BD pair is used whenever IsSst is false.
            string busSpec = load.TerminalPart?.BusSpec ?? string.Empty;
            string pbFamilyName = GetPbFamilyName(busSpec);
            string defaultTypeName = GetDefaultPbTypeName(busSpec);

            FamilySymbol symbol = RevitUtilities.GetOrLoadFamilySymbol(doc, pbFamilyName, defaultTypeName);
            // Revit needs a symbol to be active before an instance of it can be placed.
            if (!symbol.IsActive) symbol.Activate();

            // PBコネクタ取得
            Connector pbConnector = GetPbConnector(pjInstance)
                ?? throw new InvalidOperationException("PJのPBコネクタが見つかりません");

            var ceOrigin = pbConnector.Origin;

            // PJのホストフェイス（壁/床）
            Reference hostFaceRef = FindHostFace(pjInstance, pbConnector)
                ?? throw new InvalidOperationException("PJのホストフェイスが見つかりません");

            // PJのバスダクトコネクタ（非PB）取得 → 挿入方向はこのコネクタのBasisZ
            Connector busConnector = GetBusConnector(pjInstance)
                ?? throw new InvalidOperationException("PJのバスダクトコネクタが見つかりません");
            // With the Reference/XYZ/XYZ/FamilySymbol overload of NewFamilyInstance, this vector
            // is the reference direction on the host face, so the PB lines up with the bus run
            // through the PJ.
            var insertDirection = busConnector.CoordinateSystem.BasisZ.Normalize();

            // PBをPJに沿って配置
            FamilyInstance pbInstance = doc.Create.NewFamilyInstance(hostFaceRef, ceOrigin, insertDirection, symbol);
            // Regenerating before the parameter write lets values filled in on placement be
            // computed first, so the 0 written next replaces them.
            doc.Regenerate();

            // サービススペースを0で固定（Revitが自動入力しても上書きして無効化）
            RevitUtilities.UpdateInstanceParam(pbInstance, "サービススペース", "0");

            // The id is set before ApplyPbType so that call sees the load carrying this new
            // instance.
            load.SetElementId(pbInstance.Id);
            _pbTypeApplyService.ApplyPbType(load);

            return pbInstance;
        }

        /// <summary>
        /// 「PB」コネクタ（BasisZが最も下向きのもの）を返す
        /// </summary>
        private Connector GetPbConnector(FamilyInstance pjInstance)
        {
            var connectors = pjInstance.MEPModel?.ConnectorManager?.Connectors;
            // The null-forgiving return still gives null, and CreatePbInstance turns that into an
            // exception.
            if (connectors == null) return null!;

            var pbConnectors = connectors.Cast<Connector>()
                .Where(c => c.Description == "PB")
                .ToList();

            if (pbConnectors.Count == 0) return null!;

            // The score is the dot product with straight down. A BasisZ of (0,0,-1) scores 1, a
            // horizontal one 0 and an upward one -1, so the most downward PB connector comes
            // first. Ties keep the manager's order.
            return pbConnectors
                .OrderByDescending(c => c.CoordinateSystem.BasisZ.DotProduct(new XYZ(0, 0, -1)))
                .FirstOrDefault()!;
        }

        /// <summary>
        /// 非PB（バスダクト）コネクタを返す
        /// </summary>
        private Connector GetBusConnector(FamilyInstance pjInstance)
        {
            var connectors = pjInstance.MEPModel?.ConnectorManager?.Connectors;
            if (connectors == null) return null!;

            // When a PJ has more than one non-PB connector, the first in enumeration order sets
            // the insert direction.
            return connectors.Cast<Connector>()
                .FirstOrDefault(c => c.Description != "PB")!;
        }

        /// <summary>
        /// PJの壁/床フェイスをReferenceで返す
        /// </summary>
        private Reference FindHostFace(FamilyInstance pjInstance, Connector pjCon)
        {
            // ComputeReferences is needed so that face.Reference can be used as the host.
            // IncludeNonVisibleObjects lets hidden family geometry serve as the host too.
            var opt = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true,
                DetailLevel = ViewDetailLevel.Fine
            };

            var geom = pjInstance.get_Geometry(opt);
            if (geom == null) return null!;

            // BasisYがY方向寄りならBasisZ方向、それ以外はBasisY方向のフェイスを探す
            XYZ wantNormal;
            // Example: a connector BasisY of (0,1,0) or (0,-1,0) gives |dot| = 1 > 0.9, so a face
            // facing along BasisZ is wanted. A BasisY of (1,0,0) gives 0, so a face facing along
            // BasisY is wanted.
            if (Math.Abs(pjCon.CoordinateSystem.BasisY.Normalize().DotProduct(XYZ.BasisY)) > 0.9)
                wantNormal = pjCon.CoordinateSystem.BasisZ.Normalize();
            else
                wantNormal = pjCon.CoordinateSystem.BasisY.Normalize();

            wantNormal = wantNormal.Normalize();

            PlanarFace targetFace = null!;
            // First pass: the first face whose normal matches wantNormal within Revit's tolerance
            // wins, however far away it is.
            foreach (var face in GetPlanarFaces(geom))
            {
                if (face.FaceNormal.Normalize().IsAlmostEqualTo(wantNormal))
                    return face.Reference;
            }

            // Second pass: any face facing along wantNormal was already returned, so in practice
            // this picks among faces facing the opposite way. The nearest wins, where d is the
            // distance from the connector origin to the face plane; for example a normal of
            // (0,0,1) with an offset of (2,3,0.5) gives 0.5.
            double bestDist = double.MaxValue;
            foreach (var face in GetPlanarFaces(geom))
            {
                var n = face.FaceNormal.Normalize();
                if (!(n.IsAlmostEqualTo(wantNormal) || n.IsAlmostEqualTo(wantNormal.Negate())))
                    continue;

                double d = Math.Abs(n.DotProduct(pjCon.Origin - face.Origin));
                if (d < bestDist) { bestDist = d; targetFace = face; }
            }

            // Null when no face is parallel to wantNormal; the caller throws.
            return targetFace?.Reference!;
        }

        /// <summary>ジオメトリ要素から平面フェイス列挙</summary>
        private IEnumerable<PlanarFace> GetPlanarFaces(GeometryElement geom)
        {
            // Only solids nested in a GeometryInstance are enumerated, taken from its symbol
            // geometry; solids lying directly in the element geometry are skipped. The iterator is
            // lazy, so each pass in FindHostFace walks the geometry again.
            foreach (var obj in geom.OfType<GeometryInstance>())
            {
                foreach (var g in obj.GetSymbolGeometry())
                {
                    if (g is Solid solid && solid.Faces.Size > 0)
                    {
                        foreach (Face face in solid.Faces)
                            if (face is PlanarFace pf)
                                yield return pf;
                    }
                }
            }
        }

        /// <summary>
        /// BusSpec から PB ファミリ名を取得
        /// </summary>
        private string GetPbFamilyName(string busSpec)
        {
            // Any spec that IsSst rejects, including an empty one, gets the E-BD family.
            return BusSpecHelper.IsSst(busSpec) ? SstPbFamilyName : EbdPbFamilyName;
        }

        /// <summary>
        /// BusSpec からデフォルトの PB 型名を取得
        /// </summary>
        private string GetDefaultPbTypeName(string busSpec)
        {
            return BusSpecHelper.IsSst(busSpec) ? SstDefaultPbTypeName : EbdDefaultPbTypeName;
        }
    }
}
