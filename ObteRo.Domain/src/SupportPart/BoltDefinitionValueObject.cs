/*
 * Pairs a short-term and a long-term allowable stress set for a bolt and returns one of them for a
 * requested term, so callers pick stresses by term rather than choosing a property themselves.
 * Both sets must be non-null at construction.
 */
using ObteRo.Domain.Support;

namespace ObteRo.Domain.SupportPart;

public sealed record BoltDefinitionValueObject
{
    public BoltDefinitionValueObject(
        BoltAllowableStressValueObject shortTermAllowableStress,
        BoltAllowableStressValueObject longTermAllowableStress)
    {
        ArgumentNullException.ThrowIfNull(shortTermAllowableStress);
        ArgumentNullException.ThrowIfNull(longTermAllowableStress);

        ShortTermAllowableStress = shortTermAllowableStress;
        LongTermAllowableStress = longTermAllowableStress;
    }

    public BoltAllowableStressValueObject ShortTermAllowableStress { get; }

    public BoltAllowableStressValueObject LongTermAllowableStress { get; }

    public BoltAllowableStressValueObject GetAllowableStress(
        AllowableStressTermEnum term)
    {
        // A term outside the two named cases, such as an undefined value cast to the enum, throws
        // instead of falling back to either set.
        return term switch
        {
            AllowableStressTermEnum.ShortTerm =>
                ShortTermAllowableStress,

            AllowableStressTermEnum.LongTerm =>
                LongTermAllowableStress,

            _ => throw new ArgumentOutOfRangeException(
                nameof(term),
                "許容応力度区分が不正です。")
        };
    }
}
