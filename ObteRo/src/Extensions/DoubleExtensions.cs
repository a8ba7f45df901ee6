namespace ObteRo.Extensions;

/// <summary>
/// 実数比較用の拡張メソッド。
/// </summary>
public static class DoubleExtensions
{
    /// <summary>
    /// True when the two values differ by no more than the tolerance.
    /// </summary>
    public static bool IsAlmostEqualTo(this double value, double other, double tolerance = 1e-9)
    {
        return Math.Abs(value - other) <= tolerance;
    }
}
