/*
 * Describes one nested family type by a positive id and a symbol name, and tells whether it is the
 * type a selection condition picked. Matching compares ids only, so the symbol name plays no part.
 */
namespace ObteRo.Domain.SupportPart;

public sealed record NestedFamilyCandidateValueObject
{
    public NestedFamilyCandidateValueObject(
        long typeId,
        string symbolName)
    {
        if (typeId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(typeId),
                "子ファミリタイプIDは1以上である必要があります。");
        }

        // Only null is rejected here; an empty or blank symbol name is accepted.
        ArgumentNullException.ThrowIfNull(symbolName);

        TypeId = typeId;
        SymbolName = symbolName;
    }

    public long TypeId { get; }

    public string SymbolName { get; }

    public bool MatchesSelectionCondition(
        NestedFamilySelectionConditionValueObject condition)
    {
        ArgumentNullException.ThrowIfNull(condition);

        return TypeId == condition.SelectedNestedTypeId;
    }
}
