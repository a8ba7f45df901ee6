/*
 * Wraps a Revit element id's long value in a record, so two instances holding the same number
 * compare equal.
 */
namespace ObteRo.Domain.Instance;

/// <summary>
/// 要素ID（RevitのElementId.Value）を表すValue Object。
/// </summary>
public sealed record ElementIdValueObject
{
    /// <summary>要素IDの値</summary>
    public long Value { get; }

    public ElementIdValueObject(long value)
    {
        Value = value;
    }
}
