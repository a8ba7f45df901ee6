/*
 * Immutable pairing of an axis with a finite angle in radians, plus a check for whether the angle
 * is large enough to matter.
 */
using System;

namespace ObteRo.Domain.Instance;

/// <summary>
/// 回転軸と角度（ラジアン）を表すValue Object。
/// </summary>
public sealed record RotationValueObject
{
    /// <summary>回転軸</summary>
    public DirectionValueObject Axis { get; }

    /// <summary>回転角度（ラジアン）</summary>
    public double AngleRadians { get; }

    /// <summary>
    /// RotationValueObjectの新しいインスタンスを初期化する。
    /// </summary>
    /// <param name="axis">回転軸（DirectionValueObject）</param>
    /// <param name="angleRadians">回転角度（ラジアン）</param>
    public RotationValueObject(DirectionValueObject axis, double angleRadians)
    {
        ArgumentNullException.ThrowIfNull(axis);

        // Any finite angle is accepted, including negative values and values beyond 2π; nothing
        // normalizes it.
        if (double.IsNaN(angleRadians) || double.IsInfinity(angleRadians))
        {
            throw new ArgumentOutOfRangeException(nameof(angleRadians), "回転角度は有限の値である必要があります。");
        }

        Axis = axis;
        AngleRadians = angleRadians;
    }

    /// <summary>
    /// 回転角度が1e-9を超えるかを判定する。
    /// </summary>
    /// <returns>回転角度の絶対値が1e-9を超える場合はtrue</returns>
    public bool IsSignificant()
    {
        // A magnitude of 1e-9 or less counts as no rotation, so 5e-10 returns false.
        return Math.Abs(AngleRadians) > 1e-9;
    }
}
