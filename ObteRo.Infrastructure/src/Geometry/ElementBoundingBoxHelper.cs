using Autodesk.Revit.DB;
using ObteRo.Domain.Geometry;

namespace ObteRo.Infrastructure.Geometry;

/// <summary>
/// Revit <see cref="Element"/> から Domain 用の軸平行境界値オブジェクトを取得する（Infrastructure のみ Revit に依存する）。
/// </summary>
public static class ElementBoundingBoxHelper
{
   /// <summary>
   /// ビュー非依存の <see cref="Element.get_BoundingBox(Autodesk.Revit.DB.View)"/> 結果をアプリ値に変換する。
   /// 取得できないときは null。
   /// </summary>
   /// <param name="element">対象要素</param>
   /// <returns>バウンディングが取得できた場合は値オブジェクト、それ以外は null</returns>
   public static AxisAlignedBoundingBoxValueObject? TryGetAxisAlignedBoundingBox(Element element)
   {
      ArgumentNullException.ThrowIfNull(element);
      // Passing null asks for the view-independent model box; elements without geometry return
      // null.
      var bb = element.get_BoundingBox(null);
      if (bb == null)
      {
         return null;
      }

      var min = GeometryConverter.ToPositionValueObject(bb.Min);
      var max = GeometryConverter.ToPositionValueObject(bb.Max);
      // Min and Max are copied as they are, in internal units (feet), with no checking of their
      // order.
      return new AxisAlignedBoundingBoxValueObject(min, max);
   }
}
