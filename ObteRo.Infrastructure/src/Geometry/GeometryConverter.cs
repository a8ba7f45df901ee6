using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;

namespace ObteRo.Infrastructure.Geometry;

/// <summary>
/// Revit API の幾何型 (XYZ) と Domain 値オブジェクト間の相互変換を行うユーティリティ。
/// </summary>
public static class GeometryConverter
{
   /// <summary>
   /// PositionValueObject から Revit API の XYZ 型への変換を行う。
   /// </summary>
   /// <param name="position">変換元の位置値オブジェクト</param>
   /// <returns>変換された Revit XYZ オブジェクト</returns>
   public static XYZ ToXYZ(this PositionValueObject position)
   {
      ArgumentNullException.ThrowIfNull(position);
      // Only the components are copied; no unit conversion is done, so domain values must already
      // be in feet.
      return new XYZ(position.X, position.Y, position.Z);
   }

   /// <summary>
   /// DirectionValueObject から Revit API の XYZ 型への変換を行う。
   /// </summary>
   /// <param name="direction">変換元の方向値オブジェクト</param>
   /// <returns>変換された Revit XYZ オブジェクト</returns>
   public static XYZ ToXYZ(this DirectionValueObject direction)
   {
      ArgumentNullException.ThrowIfNull(direction);
      return new XYZ(direction.X, direction.Y, direction.Z);
   }

   /// <summary>
   /// Revit API の XYZ 型から PositionValueObject への変換を行う。
   /// </summary>
   /// <param name="xyz">変換元の Revit XYZ オブジェクト</param>
   /// <returns>変換された位置値オブジェクト</returns>
   public static PositionValueObject ToPositionValueObject(this XYZ xyz)
   {
      ArgumentNullException.ThrowIfNull(xyz);
      return new PositionValueObject(xyz.X, xyz.Y, xyz.Z);
   }

   /// <summary>
   /// Revit API の XYZ 型から DirectionValueObject への変換を行う。
   /// ゼロ除算等の安全性は DirectionValueObject のバリデーションに委ねる。
   /// </summary>
   /// <param name="xyz">変換元の Revit XYZ オブジェクト</param>
   /// <returns>変換された方向値オブジェクト</returns>
   public static DirectionValueObject ToDirectionValueObject(this XYZ xyz)
   {
      ArgumentNullException.ThrowIfNull(xyz);
      // Zero or non-unit input is passed straight to the DirectionValueObject constructor, so
      // whatever checks it makes decide the outcome.
      return new DirectionValueObject(xyz.X, xyz.Y, xyz.Z);
   }

   /// <summary>
   /// FamilyInstance の LocationPoint の座標を取得する。
   /// </summary>
   /// <param name="instance">対象の FamilyInstance</param>
   /// <returns>ロケーションポイントの位置値オブジェクト</returns>
   /// <exception cref="InvalidOperationException">ロケーションポイントを取得できない場合にスロー</exception>
   public static PositionValueObject GetLocationPointPosition(FamilyInstance instance)
   {
      ArgumentNullException.ThrowIfNull(instance);
      // Line-based instances have a LocationCurve, so they fail this test and reach the exception.
      if (instance.Location is LocationPoint lp)
      {
         return ToPositionValueObject(lp.Point);
      }

      throw new InvalidOperationException(
         "構成部材のロケーションポイントを取得できませんでした。");
   }
}
