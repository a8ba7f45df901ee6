/*
 * Holds the three allowable stresses of a steel member (bending, tensile, shear) as an immutable
 * record that compares by value. The constructor checks each value through ValidateValue before it
 * assigns anything. An instance therefore exists only when all three values are finite and
 * strictly greater than zero.
 */
namespace ObteRo.Domain.Support;

/// <summary>
/// 鋼材の許容応力度値オブジェクトを表します。
/// </summary>
public sealed record SteelAllowableStressValueObject
{
    /// <summary>
    /// 許容曲げ応力度を取得します。
    /// </summary>
    public double AllowableBendingStress { get; }

    /// <summary>
    /// 許容引張応力度を取得します。
    /// </summary>
    public double AllowableTensileStress { get; }

    /// <summary>
    /// 許容せん断応力度を取得します。
    /// </summary>
    public double AllowableShearStress { get; }

    /// <summary>
    /// 鋼材の許容応力度値オブジェクトを初期化します。
    /// </summary>
    /// <param name="allowableBendingStress">許容曲げ応力度。</param>
    /// <param name="allowableTensileStress">許容引張応力度。</param>
    /// <param name="allowableShearStress">許容せん断応力度。</param>
    public SteelAllowableStressValueObject(
        double allowableBendingStress,
        double allowableTensileStress,
        double allowableShearStress)
    {
        // Checks run in argument order, and the first bad value throws with its own parameter name
        // and label. No property is assigned until all three values pass.
        ValidateValue(nameof(allowableBendingStress), allowableBendingStress, "許容曲げ応力");
        ValidateValue(nameof(allowableTensileStress), allowableTensileStress, "許容引張応力");
        ValidateValue(nameof(allowableShearStress), allowableShearStress, "許容せん断応力");

        AllowableBendingStress = allowableBendingStress;
        AllowableTensileStress = allowableTensileStress;
        AllowableShearStress = allowableShearStress;
    }

    /// <summary>
    /// 値を検証します。
    /// </summary>
    /// <param name="paramName">引数名。</param>
    /// <param name="value">値。</param>
    /// <param name="label">表示ラベル。</param>
    private static void ValidateValue(string paramName, double value, string label)
    {
        // This check must come before the sign test, because NaN <= 0.0 is false and positive
        // infinity is above zero, so both would otherwise pass.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(paramName, $"{label}は有限の値である必要があります。");
        }

        // Zero, negative zero and negatives are rejected; for example 0.0 throws while 0.001
        // passes.
        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(paramName, $"{label}は0より大きい必要があります。");
        }
    }
}
