/*
 * Turns a domain origin and direction into a registered guideline: both values are converted to
 * Revit XYZ, the shared factory draws a cylinder preview from the origin along the direction, and
 * the base class registers the returned element id together with the untouched domain values. Both
 * public methods follow the same three steps.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.Guideline;
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Infrastructure.Guideline;

/// <summary>
/// 副経路作成単位ごとに分けて配置する基準線のポート
/// `SurfaceGuidelinePreviewFactory` を介して `DirectShape` を作成し、
/// 基底クラスの登録処理で基準線として登録する。
/// </summary>
public class SurfaceCreateRouteGuidelinePort : CreateRouteGuidelinePortBase
{
   /// <summary>
   /// SurfaceRoute 既定パラメータを使って `DirectShape` を作成するファクトリ
   /// </summary>
   private readonly SurfaceGuidelinePreviewFactory _guidelineFactory;

   /// <summary>
   /// SurfaceCreateRouteGuidelinePort のコンストラクタ
   /// 副経路向けの `DirectShape` ファクトリを初期化する
   /// </summary>
   /// <param name="document">Revit ドキュメント</param>
   public SurfaceCreateRouteGuidelinePort(Document document) : base(document)
   {
      ArgumentNullException.ThrowIfNull(document);
      // The factory receives the same document that is passed to the base class, so each preview
      // shape is created in that document.
      _guidelineFactory = new SurfaceGuidelinePreviewFactory(document);
   }

   /// <summary>
   /// 通常通りに沿った基準線を作成する
   /// </summary>
   /// <param name="origin">基準線の起点</param>
   /// <param name="direction">基準線の方向ベクトル</param>
   /// <returns>作成された基準線</returns>
   public override GuidelineEntity CreateNormalGuideline(
       PositionValueObject origin,
       DirectionValueObject direction)
   {
      ArgumentNullException.ThrowIfNull(origin);
      ArgumentNullException.ThrowIfNull(direction);

      var originXYZ = GeometryConverter.ToXYZ(origin);
      var directionXYZ = GeometryConverter.ToXYZ(direction);
      // The end point is the origin plus the direction times GuidelineDistance, so the cylinder's
      // length is GuidelineDistance multiplied by the length of the direction vector. The
      // direction is also passed on its own to choose the preview colour.
      var guidelineElementId = _guidelineFactory.Create(
          originXYZ,
          originXYZ + directionXYZ * GuidelineDistance,
          directionXYZ);

      return RegisterGuideline(guidelineElementId, origin, direction);
   }

   /// <summary>
   /// 壁／柱／間柱の面の方向に沿った基準線を作成する
   /// </summary>
   /// <param name="basePoint">基準線の起点</param>
   /// <param name="lineDirection">基準線の方向ベクトル</param>
   /// <returns>作成された基準線</returns>
   public override GuidelineEntity CreateDirectionalGuideline(
       PositionValueObject basePoint,
       DirectionValueObject lineDirection)
   {
      ArgumentNullException.ThrowIfNull(basePoint);
      ArgumentNullException.ThrowIfNull(lineDirection);

      var originXYZ = GeometryConverter.ToXYZ(basePoint);
      var directionXYZ = GeometryConverter.ToXYZ(lineDirection);
      var guidelineElementId = _guidelineFactory.Create(
          originXYZ,
          originXYZ + directionXYZ * GuidelineDistance,
          directionXYZ);

      // Registration receives the caller's domain values rather than the converted XYZ, together
      // with whatever id the factory returned.
      return RegisterGuideline(guidelineElementId, basePoint, lineDirection);
   }
}
