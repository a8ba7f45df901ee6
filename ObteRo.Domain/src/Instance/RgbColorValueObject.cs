/*
 * Immutable RGB colour whose Lerp blends each channel toward another colour and rounds the result
 * back into a byte.
 */
using System;

namespace ObteRo.Domain.Instance;

/// <summary>
/// RGB色（0-255のbyte）を表すValue Object。
/// </summary>
public sealed record RgbColorValueObject
{
    /// <summary>赤成分</summary>
    public byte R { get; }

    /// <summary>緑成分</summary>
    public byte G { get; }

    /// <summary>青成分</summary>
    public byte B { get; }

    /// <summary>
    /// RgbColorValueObjectの新しいインスタンスを初期化する。
    /// </summary>
    /// <param name="r">赤成分</param>
    /// <param name="g">緑成分</param>
    /// <param name="b">青成分</param>
    public RgbColorValueObject(byte r, byte g, byte b)
    {
        R = r;
        G = g;
        B = b;
    }

    /// <summary>
    /// RGB線形補間を行う純粋関数。
    /// </summary>
    /// <param name="other">補間先の色</param>
    /// <param name="t">補間率（0.0-1.0。範囲外はclampする）</param>
    /// <returns>補間後のRgbColorValueObject</returns>
    public RgbColorValueObject Lerp(RgbColorValueObject other, double t)
    {
        ArgumentNullException.ThrowIfNull(other);

        // NaN would pass through Math.Clamp unchanged, so any non-finite t is rejected before
        // clamping.
        if (double.IsNaN(t) || double.IsInfinity(t))
        {
            throw new ArgumentOutOfRangeException(nameof(t), "補間率は有限の値である必要があります。");
        }

        var clampedT = Math.Clamp(t, 0.0, 1.0);
        // The byte difference is computed as an int, so a falling channel works: R going from 200
        // to 100 at t 0.25 gives 200 - 25 = 175.
        var newR = ToByte(R + ((other.R - R) * clampedT));
        var newG = ToByte(G + ((other.G - G) * clampedT));
        var newB = ToByte(B + ((other.B - B) * clampedT));

        return new RgbColorValueObject(newR, newG, newB);
    }

    /// <summary>
    /// 値を0-255の範囲にclampして丸める。
    /// </summary>
    /// <param name="value">整数化する値</param>
    /// <returns>丸め済みbyte値</returns>
    private static byte ToByte(double value)
    {
        // Rounding away from zero sends halfway values upward, so 127.5 becomes 128, and the clamp
        // keeps the byte cast within 0 to 255.
        return (byte)Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), 0, 255);
    }
}
