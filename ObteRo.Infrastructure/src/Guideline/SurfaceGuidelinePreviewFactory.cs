/*
 * Draws a guideline preview as a thin solid cylinder. Create checks that the segment has length,
 * and BuildCylinder extrudes a circular profile whose in-plane axes come from the domain
 * cross-section service. The base class then turns the solid into a DirectShape and applies
 * graphic overrides. ResolveAxisColor tints the shape by the dominant axis of the line direction,
 * and only the element id is returned.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.Guideline;
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Infrastructure.Guideline;

/// <summary>
/// 副経路用の基準線 `DirectShape` を生成・管理するファクトリ
/// </summary>
internal sealed class SurfaceGuidelinePreviewFactory : GuidelineDirectShapeFactoryBase
{
   /// <summary>
   /// プレビュー円柱の直径 (mm)
   /// </summary>
   private const double PreviewDiameterMillimeters = 40.0;

   /// <summary>
   /// 基準線方向ベクトルから主軸方向を判定し、
   /// 断面が十字になる直交対称方向を導出する Domain サービス
   /// </summary>
   private readonly GuidelineCrossSectionAxisDomainService _crossSectionAxisDomainService;

   /// <summary>
   /// SurfaceGuidelinePreviewFactory のコンストラクタ
   /// 基準線プレビュー用のファクトリを初期化する
   /// </summary>
   /// <param name="document">Revit ドキュメント</param>
   public SurfaceGuidelinePreviewFactory(Document document) : base(document)
   {
      ArgumentNullException.ThrowIfNull(document);
      _crossSectionAxisDomainService = new GuidelineCrossSectionAxisDomainService();
   }

   /// <summary>
   /// 指定された始点と終点、および方向ベクトルから円柱の DirectShape を作成する
   /// </summary>
   /// <param name="startPoint">始点の3D座標</param>
   /// <param name="endPoint">終点の3D座標</param>
   /// <param name="lineDirection">基準線の方向ベクトル</param>
   /// <returns>作成された DirectShape の ElementId</returns>
   public ElementId Create(XYZ startPoint, XYZ endPoint, XYZ lineDirection)
   {
      ArgumentNullException.ThrowIfNull(startPoint);
      ArgumentNullException.ThrowIfNull(endPoint);
      ArgumentNullException.ThrowIfNull(lineDirection);

      var direction = endPoint - startPoint;
      // A segment shorter than 1e-9 feet cannot be normalized or extruded, so no shape is created
      // and InvalidElementId is returned.
      if (direction.GetLength() < 1e-9)
         return ElementId.InvalidElementId;

      var normalizedDirection = direction.Normalize();
      var geometryObjects = BuildCylinder(startPoint, endPoint, normalizedDirection);
      var directShape = CreateDirectShape(geometryObjects);
      // The colour follows lineDirection, not the start-to-end vector, so the caller's direction
      // decides the tint.
      var color = ResolveAxisColor(lineDirection);
      ApplyOverrides(directShape.Id, color, color, 55);
      return directShape.Id;
   }

   /// <summary>
   /// 円柱の GeometryObject を生成する
   /// </summary>
   /// <param name="startPoint">始点の3D座標</param>
   /// <param name="endPoint">終点の3D座標</param>
   /// <param name="direction">方向ベクトル</param>
   /// <returns>GeometryObject のリスト</returns>
   private IList<GeometryObject> BuildCylinder(XYZ startPoint, XYZ endPoint, XYZ direction)
   {
      // 基準線方向ベクトルを渡すことで Domain サービスが主軸方向・十字対称方向を導出する。
      var (horizontalDirection, verticalDirection) = _crossSectionAxisDomainService.Resolve(
          GeometryConverter.ToDirectionValueObject(direction), null, null);
      // The two directions returned for the normalized extrusion direction become the arc's X and
      // Y axes, which set the plane of the circular profile.
      var xAxis = GeometryConverter.ToXYZ(horizontalDirection);
      var yAxis = GeometryConverter.ToXYZ(verticalDirection);

      // A diameter of 40 mm gives a 20 mm radius, converted to Revit internal feet (about 0.0656).
      var radius = UnitUtils.ConvertToInternalUnits(PreviewDiameterMillimeters / 2.0, UnitTypeId.Millimeters);
      // Two half arcs around startPoint, from 0 to π and from π to 2π, join end to end into one
      // closed circular loop.
      var arc0 = Arc.Create(startPoint, radius, 0, Math.PI, xAxis, yAxis);
      var arc1 = Arc.Create(startPoint, radius, Math.PI, 2 * Math.PI, xAxis, yAxis);
      var curveLoop = new CurveLoop();
      curveLoop.Append(arc0);
      curveLoop.Append(arc1);

      var height = startPoint.DistanceTo(endPoint);
      // The circle is extruded along the unit direction by the start-to-end distance, so the solid
      // ends exactly at endPoint.
      var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { curveLoop }, direction, height);
      return new List<GeometryObject> { solid };
   }

   /// <summary>
   /// 基準線の方向ベクトルから視点を決め、その視点から見たときに見える面（主軸方向）の色を取得する
   /// </summary>
   /// <param name="lineDirection">基準線の方向ベクトル</param>
   /// <returns>軸方向に対応する R, G, B の色</returns>
   private Color ResolveAxisColor(XYZ lineDirection)
   {
      var normalizedDirection = lineDirection.Normalize();
      var absX = Math.Abs(normalizedDirection.X);
      var absY = Math.Abs(normalizedDirection.Y);
      var absZ = Math.Abs(normalizedDirection.Z);

      // The largest absolute component picks the colour, and ties go to X before Y. For example,
      // (0.6, 0.8, 0) gives green, (0.7071, 0.7071, 0) gives red, and only a strictly dominant Z
      // gives blue.
      if (absX >= absY && absX >= absZ)
         return new Color(255, 0, 0);
      if (absY >= absX && absY >= absZ)
         return new Color(0, 255, 0);
      return new Color(0, 0, 255);
   }
}
