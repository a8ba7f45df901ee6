/*
 * Holds a bolt's three stress limits (bending, tensile and shear) and rejects any that is not
 * finite and greater than zero, so an existing instance always carries usable values. As a record
 * with get-only properties, two instances with the same three values compare equal.
 */
namespace ObteRo.Domain.SupportPart;

public sealed record BoltAllowableStressValueObject
{
    public BoltAllowableStressValueObject(
        double allowableBendingStress,
        double allowableTensileStress,
        double allowableShearStress)
    {
        ValidateValue(
            paramName: nameof(allowableBendingStress),
            value: allowableBendingStress,
            label: "許容曲げ応力");

        ValidateValue(
            paramName: nameof(allowableTensileStress),
            value: allowableTensileStress,
            label: "許容引張応力");

        ValidateValue(
            paramName: nameof(allowableShearStress),
            value: allowableShearStress,
            label: "許容せん断応力");

        AllowableBendingStress = allowableBendingStress;
        AllowableTensileStress = allowableTensileStress;
        AllowableShearStress = allowableShearStress;
    }

    public double AllowableBendingStress { get; }

    public double AllowableTensileStress { get; }

    public double AllowableShearStress { get; }

    /// <summary>
    /// The finiteness test comes first because NaN fails every comparison, including value &lt;=
    /// 0.0, and would otherwise pass the sign test; 0.0 passes the first test and fails the second.
    /// </summary>
    private static void ValidateValue(string paramName, double value, string label)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentOutOfRangeException(paramName, $"{label}は有限の値である必要があります。");

        if (value <= 0.0)
            throw new ArgumentOutOfRangeException(paramName, $"{label}は0より大きい必要があります。");
    }
}
