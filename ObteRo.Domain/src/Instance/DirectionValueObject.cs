/*
 * A 3D vector used for directions, with vector arithmetic and tests for angle and parallelism.
 * Most checks compare against a fixed 1e-9 tolerance. Operations that normalize treat a vector
 * that short as zero instead of failing.
 */
using System;

namespace ObteRo.Domain.Instance;

/// <summary>
/// 方向（3次元ベクトル）を表すValue Object。正規化やゼロベクトルの排除はしない。
/// </summary>
public sealed record DirectionValueObject
{
    /// <summary>
    /// Serves both as a length threshold and as the default per-component tolerance.
    /// </summary>
    private const double ZeroTolerance = 1e-9;

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public DirectionValueObject(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>ベクトルの長さを返す。</summary>
    public double Magnitude() => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>長さが1e-9以下（ゼロベクトル）かを判定する。</summary>
    public bool IsZero() => Magnitude() <= ZeroTolerance;

    /// <summary>
    /// 正規化したベクトルを返す。ゼロベクトルはゼロベクトルのまま返す。
    /// </summary>
    public DirectionValueObject Normalize()
    {
        var length = Magnitude();
        if (length <= ZeroTolerance)
        {
            // Returning zero instead of dividing avoids NaN or infinite components for tiny
            // vectors.
            return new DirectionValueObject(0.0, 0.0, 0.0);
        }

        return new DirectionValueObject(X / length, Y / length, Z / length);
    }

    /// <summary>逆向きのベクトルを返す。</summary>
    public DirectionValueObject Negate() => new(-X, -Y, -Z);

    public double DotProduct(DirectionValueObject other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return X * other.X + Y * other.Y + Z * other.Z;
    }

    public DirectionValueObject CrossProduct(DirectionValueObject other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return new DirectionValueObject(
            Y * other.Z - Z * other.Y,
            Z * other.X - X * other.Z,
            X * other.Y - Y * other.X);
    }

    /// <summary>
    /// 指定ベクトルとのなす角（ラジアン、0～π）を返す。
    /// </summary>
    public double AngleTo(DirectionValueObject other)
    {
        ArgumentNullException.ThrowIfNull(other);
        var lengths = Magnitude() * other.Magnitude();
        // If either vector is near zero, the angle is reported as 0 instead of being undefined.
        if (lengths <= ZeroTolerance)
        {
            return 0.0;
        }

        // Clamping keeps rounding error from pushing the cosine just outside -1..1, where Acos
        // would return NaN.
        return Math.Acos(Math.Clamp(DotProduct(other) / lengths, -1.0, 1.0));
    }

    /// <summary>
    /// 平行（同じ向き・逆向きのどちらも含む）かを判定する。
    /// </summary>
    public bool IsParallelTo(DirectionValueObject other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Both sides are normalized first, so the 1e-9 test does not depend on vector lengths. A
        // zero vector normalizes to zero and so counts as parallel to any vector.
        return Normalize().CrossProduct(other.Normalize()).IsZero();
    }

    /// <summary>
    /// 同じ向きに揃っているかを判定する。
    /// </summary>
    public bool IsAlignedWith(DirectionValueObject other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The dot product separates same-direction from opposite-direction parallels. A zero
        // vector gives a dot of 0 and so is never aligned.
        return IsParallelTo(other) && DotProduct(other) > 0.0;
    }

    /// <summary>
    /// 各成分の差が tolerance（既定1e-9）以下かを判定する。
    /// </summary>
    public bool IsAlmostEqualTo(DirectionValueObject other, double tolerance = ZeroTolerance)
    {
        ArgumentNullException.ThrowIfNull(other);
        return Math.Abs(X - other.X) <= tolerance
            && Math.Abs(Y - other.Y) <= tolerance
            && Math.Abs(Z - other.Z) <= tolerance;
    }

    /// <summary>
    /// 鉛直（Z軸と平行、上向き・下向きのどちらも含む）かを判定する。
    /// </summary>
    public bool IsVertical() => !IsZero() && IsParallelTo(new DirectionValueObject(0.0, 0.0, 1.0));

    /// <summary>
    /// 指定法線の平面へ投影したベクトルを返す。
    /// </summary>
    public DirectionValueObject ProjectOntoPlane(DirectionValueObject planeNormal)
    {
        ArgumentNullException.ThrowIfNull(planeNormal);
        var normal = planeNormal.Normalize();
        var dot = DotProduct(normal);
        // Subtracts the component along the unit normal. For example, (1,2,3) onto normal (0,0,2)
        // gives (1,2,0), and a zero normal leaves the vector unchanged.
        return new DirectionValueObject(X - dot * normal.X, Y - dot * normal.Y, Z - dot * normal.Z);
    }

    /// <summary>
    /// 指定方向へ回転させるための回転軸（正規化済みの外積）を返す。平行な場合はnull。
    /// </summary>
    public DirectionValueObject? GetRotationAxisTo(DirectionValueObject target)
    {
        ArgumentNullException.ThrowIfNull(target);
        var cross = CrossProduct(target);
        // The cross product of the unnormalized vectors is tested against 1e-9 directly, so very
        // short inputs can also give null.
        return cross.IsZero() ? null : cross.Normalize();
    }

    /// <summary>
    /// 直交する単位ベクトルを1つ返す。最も平行でないワールド軸との外積を使う。
    /// </summary>
    public DirectionValueObject FindOrthogonalFallback()
    {
        // Picks the world axis whose component is smallest in absolute value, with ties going to
        // X, then Y. For example, (0,0,1) picks X and yields (0,0,1)×(1,0,0) = (0,1,0).
        var worldAxis = Math.Abs(X) <= Math.Abs(Y) && Math.Abs(X) <= Math.Abs(Z)
            ? new DirectionValueObject(1.0, 0.0, 0.0)
            : Math.Abs(Y) <= Math.Abs(Z)
                ? new DirectionValueObject(0.0, 1.0, 0.0)
                : new DirectionValueObject(0.0, 0.0, 1.0);
        // A zero input yields a zero result, because both the cross product and its normalization
        // stay zero.
        return CrossProduct(worldAxis).Normalize();
    }
}
