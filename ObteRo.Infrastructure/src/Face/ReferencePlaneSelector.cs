/*
 * Lets the user click a planar face of a family instance, wall or floor, or a grid line, and turns
 * the pick into a face value object made of a world-space normal and a reference point. During the
 * pick, the selection filter admits only faces whose world normal is parallel to one of the
 * allowed directions, while grids always pass. After the pick, faces are built by
 * CreatePlaneFromFace and grids by CreatePlaneFromGrid. Both face paths use GetWorldTransform, so
 * the filter and the result judge the same normal. Cancelling the pick, or picking anything else,
 * yields null.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ObteRo.Infrastructure.Face;

/// <summary>
/// Revitユーザー操作による参照面 / 通芯 / 部材面の選択を担当する具象クラス。
/// </summary>
public class ReferencePlaneSelector : ObteRo.Domain.Routing.IReferencePlaneSelector
{
    private readonly Autodesk.Revit.UI.UIDocument _uiDocument;

    public ReferencePlaneSelector(Autodesk.Revit.UI.UIDocument uiDocument)
    {
        ArgumentNullException.ThrowIfNull(uiDocument);
        _uiDocument = uiDocument;
    }

    public ObteRo.Domain.Face.FaceValueObject? SelectPlane(
        IReadOnlyList<ObteRo.Domain.Instance.DirectionValueObject> allowedNormalDirections)
    {
        ArgumentNullException.ThrowIfNull(allowedNormalDirections);
        // An empty list would make the filter reject every face, so it is refused before any
        // prompt is shown.
        if (allowedNormalDirections.Count == 0)
        {
            throw new ArgumentException("許容方向が1つ以上必要です。", nameof(allowedNormalDirections));
        }

        var document = _uiDocument.Document;

        Autodesk.Revit.DB.Reference reference;
        try
        {
            // PointOnElement returns a reference to the clicked geometry, which is what lets the
            // face be recovered from it below.
            reference = _uiDocument.Selection.PickObject(
                ObjectType.PointOnElement,
                new FaceOrGridSelectionFilter(document, allowedNormalDirections),
                "位置合わせする面 / 通芯 / 参照面を直接クリック");
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Pressing Esc raises this exception, and it is mapped to null so callers treat a
            // cancel as "no plane chosen".
            return null;
        }

        var element = document.GetElement(reference);
        if (element is null)
        {
            return null;
        }

        // The face check runs first, and only references that do not resolve to a planar face fall
        // through to the grid branch.
        if (element.GetGeometryObjectFromReference(reference) is PlanarFace planarFace)
        {
            return CreatePlaneFromFace(element, planarFace, reference);
        }

        if (element is Grid grid)
        {
            return CreatePlaneFromGrid(grid, reference);
        }

        return null;
    }

    private static ObteRo.Domain.Face.FaceValueObject? CreatePlaneFromFace(
        Element element,
        PlanarFace planarFace,
        Autodesk.Revit.DB.Reference reference)
    {
        var totalTransform = GetWorldTransform(element);
        // The face normal is carried into world coordinates through the element's transform, then
        // normalized so the direction has unit length.
        var worldNormal = totalTransform.OfVector(planarFace.FaceNormal).Normalize();
        // A zero-length GlobalPoint is treated as missing, and the face origin, transformed into
        // world coordinates, is used in its place.
        var worldPoint = reference.GlobalPoint.IsZeroLength()
            ? totalTransform.OfPoint(planarFace.Origin)
            : reference.GlobalPoint;

        var normalDirection = ObteRo.Infrastructure.Geometry.GeometryConverter.ToDirectionValueObject(worldNormal);
        var refPoint = ObteRo.Infrastructure.Geometry.GeometryConverter.ToPositionValueObject(worldPoint);

        return new ObteRo.Domain.Face.FaceValueObject(normalDirection, refPoint);
    }

    /// <summary>
    /// 通芯から平面情報を生成する。
    /// 通芯線を柱壁天井とも交差するような方向に拡張する（通芯線と直交するベクトルにする）
    /// </summary>
    private static ObteRo.Domain.Face.FaceValueObject? CreatePlaneFromGrid(
        Grid grid,
        Autodesk.Revit.DB.Reference reference)
    {
        var curve = grid.Curve as Line;
        if (curve is null)
        {
            return null;
        }

        var tangent = curve.Direction.Normalize();

        // Z軸と外積でその垂直方向を求める（壁天井床と交差させるため）
        var normal = tangent.CrossProduct(XYZ.BasisZ);

        // 外積が求まらない場合は逆順の外積を試す
        if (normal.GetLength() < 1e-9)
        {
            normal = XYZ.BasisZ.CrossProduct(tangent);
        }

        // A grid line parallel to Z, for instance with the tangent (0,0,1), gives a zero cross
        // product, so no plane can be built and null is returned.
        if (normal.GetLength() < 1e-9)
        {
            return null;
        }

        // When there is no usable pick point, the midpoint of the grid line (normalized parameter
        // 0.5) is used instead.
        var refPointPosition = reference.GlobalPoint.IsZeroLength()
            ? curve.Evaluate(0.5, normalized: true)
            : reference.GlobalPoint;

        var normalDirection = ObteRo.Infrastructure.Geometry.GeometryConverter.ToDirectionValueObject(normal.Normalize());
        var refPoint = ObteRo.Infrastructure.Geometry.GeometryConverter.ToPositionValueObject(refPointPosition);

        return new ObteRo.Domain.Face.FaceValueObject(normalDirection, refPoint);
    }

    /// <summary>
    /// ElementのワールドTransform（単位無し）を取得する。
    /// リンクはTotalTransform、インスタンスはTransform、それ以外はIdentityを返す。
    /// </summary>
    private static Autodesk.Revit.DB.Transform GetWorldTransform(Element element)
    {
        // リンクにある場合はGetTotalTransformを使用する。
        if (element is RevitLinkInstance linkInstance)
        {
            // RevitLinkInstance is itself an Instance, so this test has to stay ahead of the
            // Instance test. Otherwise a link would get GetTransform instead of its total
            // transform.
            return linkInstance.GetTotalTransform();
        }

        // インスタンスの場合はGetTransformを使用する。
        if (element is Autodesk.Revit.DB.Instance instance)
        {
            return instance.GetTransform();
        }

        // Elements such as walls and floors get the identity, so their face normals are used
        // exactly as given.
        return Autodesk.Revit.DB.Transform.Identity;
    }

    /// <summary>
    /// 平面情報取得の対象としてファミリインスタンス、壁、床、通芯を対象とする。
    /// リンクは除外する。
    /// </summary>
    private class FaceOrGridSelectionFilter : ISelectionFilter
    {
        private readonly Document _document;
        private readonly IReadOnlyList<ObteRo.Domain.Instance.DirectionValueObject> _allowedDirections;

        public FaceOrGridSelectionFilter(
            Document document,
            IReadOnlyList<ObteRo.Domain.Instance.DirectionValueObject> allowedDirections)
        {
            _document = document;
            _allowedDirections = allowedDirections;
        }

        /// <summary>
        /// Only these four element kinds can be hovered at all, so AllowReference never sees any
        /// other element.
        /// </summary>
        public bool AllowElement(Element element)
        {
            return element is Grid
                   || element is FamilyInstance
                   || element is Autodesk.Revit.DB.Wall
                   || element is Autodesk.Revit.DB.Floor;
        }

        public bool AllowReference(Autodesk.Revit.DB.Reference? reference, XYZ position)
        {
            if (reference is null)
            {
                return false;
            }

            var element = _document.GetElement(reference);

            // 通芯選択時はRef情報を無視して方向判定を回避する
            if (element is Grid)
            {
                return true;
            }

            // 平面以外は対象外
            if (element?.GetGeometryObjectFromReference(reference) is not PlanarFace planarFace)
            {
                return false;
            }

            // 通芯以外は方向を検査。ワールド座標の法線で判定するため要素のTransformを適用する
            var worldTransform = GetWorldTransform(element);
            // The normal is derived in the same way as in CreatePlaneFromFace, so a face that
            // passes the filter yields the same direction once it has been picked.
            var normalDirection = ObteRo.Infrastructure.Geometry.GeometryConverter.ToDirectionValueObject(
                worldTransform.OfVector(planarFace.FaceNormal).Normalize());

            // A single parallel match among the allowed directions is enough for the face to be
            // accepted.
            foreach (var direction in _allowedDirections)
            {
                // 平行な方向にあるならTrue
                if (normalDirection.IsParallelTo(direction))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
