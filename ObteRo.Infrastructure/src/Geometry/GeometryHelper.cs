using Autodesk.Revit.DB;

namespace ObteRo.Infrastructure.Geometry;

/// <summary>
/// Revit API の幾何・向き・変換行列に関する共通ユーティリティ。
/// </summary>
public static class GeometryHelper
{
   /// <summary>
   /// 長さの許容誤差 (内部単位・フィート)。
   /// </summary>
   public const double LengthTolerance = 1e-6;

   /// <summary>
   /// 角度・ドット積の許容誤差。
   /// </summary>
   public const double AngleTolerance = 1e-9;

   /// <summary>
   /// 2つの double 値の近似比較を行います。
   /// </summary>
   /// <param name="a">比較対象の値 1</param>
   /// <param name="b">比較対象の値 2</param>
   /// <returns>差が許容誤差（angleTolerance）未満の場合は true、それ以外は false</returns>
   public static bool IsAlmostEqualTo(double a, double b)
   {
      // Even for lengths this uses the 1e-9 tolerance, not LengthTolerance, so it is stricter than
      // a 1e-6 foot length check.
      return Math.Abs(a - b) < AngleTolerance;
   }

   /// <summary>
   /// 2点間のベクトルが許容誤差絶対値内で等価かを判定する。
   /// </summary>
   /// <param name="a">比較対象の XYZ 1</param>
   /// <param name="b">比較対象の XYZ 2</param>
   /// <returns>X, Y, Z 全ての座標が許容誤差絶対値内であれば true、そうでなければ false</returns>
   public static bool IsAlmostEqualTo(XYZ a, XYZ b)
   {
      return Math.Abs(a.X - b.X) < AngleTolerance &&
             Math.Abs(a.Y - b.Y) < AngleTolerance &&
             Math.Abs(a.Z - b.Z) < AngleTolerance;
   }

   /// <summary>
   /// 反対方向のベクトルが同一視できるよう正規化する。<br/>
   /// 正規化方針：<br/>
   /// X＜０のベクトルは反転させる。<br/>
   /// X＝０かつY＞０のベクトルは反転させる。<br/>
   /// それ以外のベクトルはそのまま。<br/>
   /// </summary>
   /// <param name="direction">正規化対象のベクトル</param>
   /// <returns>同一視のために正規化されたベクトル</returns>
   public static XYZ NormalizeToCanonicalDirection(XYZ direction)
   {
      // After this rule, equivalent opposite vectors map to one form: (-1,0,0) becomes (1,0,0),
      // and (0,1,0) becomes (0,-1,0).
      if (direction.X < -AngleTolerance)
      {
         return direction.Negate();
      }
      // Vectors along Z are left as they are, so (0,0,1) and (0,0,-1) stay distinct.
      if (Math.Abs(direction.X) < AngleTolerance && direction.Y > AngleTolerance)
      {
         return direction.Negate();
      }
      return direction;
   }

   /// <summary>
   /// 入力ベクトルを水平面 (XY 平面) に射影して単位ベクトルとして返す。
   /// 入力が鉛直方向のみのために射影結果がゼロベクトルになる場合は <see cref="InvalidOperationException"/>。
   /// </summary>
   /// <param name="direction">投影対象のベクトル</param>
   /// <returns>水平面に射影された単位ベクトル</returns>
   /// <exception cref="InvalidOperationException">射影後の長さが微小（鉛直方向のみなど）だった場合にスロー</exception>
   public static XYZ ProjectToHorizontalPlane(XYZ direction)
   {
      var projected = new XYZ(direction.X, direction.Y, 0);
      // For example, (0,0,1) projects to zero length and throws, while (3,4,5) becomes
      // (0.6,0.8,0).
      if (projected.GetLength() < AngleTolerance)
         throw new InvalidOperationException(
            "ベクトルが鉛直方向のみのため水平面への投影ができません。");
      return projected.Normalize();
   }

   /// <summary>
   /// 変換行列から水平面 (XY 平面) 上で絶対値が最大の方向ベクトルを返す。
   /// BasisX・BasisY のうち、水平面に射影したときに長さが大きい方を返す。
   /// </summary>
   /// <param name="transform">対象の座標系変換行列</param>
   /// <returns>水平面への射影長が最も大きい基底方向の正規化済みベクトル</returns>
   /// <exception cref="InvalidOperationException">BasisX, BasisY ともに水平射影長がゼロに近い場合にスロー</exception>
   public static XYZ GetHorizontalPrimaryDirection(Transform transform)
   {
      var basisXProj = new XYZ(transform.BasisX.X, transform.BasisX.Y, 0);
      var basisYProj = new XYZ(transform.BasisY.X, transform.BasisY.Y, 0);
      var lenX = basisXProj.GetLength();
      var lenY = basisYProj.GetLength();
      // When the two projected lengths are equal, BasisX wins; the result is a unit vector in the
      // XY plane.
      if (lenX >= lenY && lenX > AngleTolerance)
         return basisXProj.Normalize();
      if (lenY > AngleTolerance)
         return basisYProj.Normalize();
      throw new InvalidOperationException(
         "変換行列から有効な水平方向を取得できませんでした。");
   }
}
