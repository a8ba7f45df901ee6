/*
 * Immutable 3D point in Revit feet with vector arithmetic: distance, direction, dot product,
 * offsets and interpolation. Each of these returns a new instance and leaves the receiver
 * unchanged. Two static helpers thin a point list by merging consecutive near-duplicates, one by
 * straight-line distance and one by per-axis difference.
 */
using System;
using System.Collections.Generic;

namespace ObteRo.Domain.Instance;

/// <summary>
/// 位置座標を表すValue Object。座標はRevit内部単位（フィート）。
/// </summary>
public sealed record PositionValueObject
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public PositionValueObject(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>
    /// 指定位置までの距離を返す。
    /// </summary>
    public double DistanceTo(PositionValueObject other)
    {
        ArgumentNullException.ThrowIfNull(other);
        var dx = other.X - X;
        var dy = other.Y - Y;
        var dz = other.Z - Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// 指定位置へ向かう正規化済みの方向を返す。同一位置の場合はゼロベクトル。
    /// </summary>
    public DirectionValueObject DirectionTo(PositionValueObject other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The raw difference vector is built first, and normalizing is left to
        // DirectionValueObject.Normalize.
        return new DirectionValueObject(other.X - X, other.Y - Y, other.Z - Z).Normalize();
    }

    /// <summary>
    /// 位置ベクトルと方向の内積を返す。
    /// </summary>
    public double DotProduct(DirectionValueObject direction)
    {
        ArgumentNullException.ThrowIfNull(direction);
        // Treats the position as a vector from the origin. For example, (2, 3, 0) with direction
        // (1, 0, 0) gives 2, its coordinate along that direction.
        return X * direction.X + Y * direction.Y + Z * direction.Z;
    }

    /// <summary>
    /// 指定方向へ指定距離だけ移動した位置を返す。
    /// </summary>
    public PositionValueObject MoveInDirection(DirectionValueObject direction, double distance)
    {
        ArgumentNullException.ThrowIfNull(direction);
        // The offset is direction times distance, so distance is measured in feet only when the
        // direction has unit length.
        return new PositionValueObject(
            X + direction.X * distance,
            Y + direction.Y * distance,
            Z + direction.Z * distance);
    }

    /// <summary>
    /// ベクトル分だけ平行移動した位置を返す。
    /// </summary>
    public PositionValueObject Translate(DirectionValueObject vector)
    {
        ArgumentNullException.ThrowIfNull(vector);
        return new PositionValueObject(X + vector.X, Y + vector.Y, Z + vector.Z);
    }

    /// <summary>
    /// 指定位置との間を比率 t（0で自身、1で指定位置）で線形補間した位置を返す。
    /// </summary>
    public PositionValueObject Interpolate(PositionValueObject other, double t)
    {
        ArgumentNullException.ThrowIfNull(other);
        // t is not clamped, so values outside 0 to 1 extrapolate past either end. For example, t =
        // 2 from (0,0,0) toward (1,0,0) gives (2,0,0).
        return new PositionValueObject(
            X + (other.X - X) * t,
            Y + (other.Y - Y) * t,
            Z + (other.Z - Z) * t);
    }

    /// <summary>
    /// 距離が tolerance 以下で連続する点を1点にまとめた点列を返す。
    /// </summary>
    public static List<PositionValueObject> RemoveConsecutiveDuplicates(
        IReadOnlyList<PositionValueObject> points,
        double tolerance)
    {
        ArgumentNullException.ThrowIfNull(points);
        // Empty input gives an empty list. Capacity is preset to the input count because the
        // result is never longer.
        var result = new List<PositionValueObject>(points.Count);
        foreach (var point in points)
        {
            // Each point is compared with the last kept point, not the previous input point. For
            // example, with tolerance 1, the points 0, 0.6 and 1.2 on the X axis keep 0, drop 0.6
            // (0.6 away) and keep 1.2 (1.2 away from 0).
            if (result.Count == 0 || result[^1].DistanceTo(point) > tolerance)
            {
                result.Add(point);
            }
        }

        return result;
    }

    /// <summary>
    /// 各軸の差がすべて tolerance 以下で連続する点を1点にまとめた点列を返す。
    /// </summary>
    public static List<PositionValueObject> RemoveConsecutiveDuplicatesWithTolerance(
        IReadOnlyList<PositionValueObject> points,
        double tolerance)
    {
        ArgumentNullException.ThrowIfNull(points);
        var result = new List<PositionValueObject>(points.Count);
        foreach (var point in points)
        {
            // This is a box test rather than a sphere test. For example, with tolerance 1, (0.8,
            // 0.8, 0) after (0, 0, 0) is dropped here because each axis differs by at most 1. The
            // distance-based version keeps it, since its distance is about 1.13.
            if (result.Count == 0
                || Math.Abs(result[^1].X - point.X) > tolerance
                || Math.Abs(result[^1].Y - point.Y) > tolerance
                || Math.Abs(result[^1].Z - point.Z) > tolerance)
            {
                result.Add(point);
            }
        }

        return result;
    }
}
