/*
 * Records which nested type id was chosen for a member role. The role must be a declared enum
 * value, so a cast number such as (MemberRole)99 is rejected. The id must be at least 1, the same
 * rule candidates enforce.
 */
namespace ObteRo.Domain.SupportPart;

public sealed record NestedFamilySelectionConditionValueObject
{
    public NestedFamilySelectionConditionValueObject(
        MemberRole memberRole,
        long selectedNestedTypeId)
    {
        if (!Enum.IsDefined(memberRole))
        {
            throw new ArgumentOutOfRangeException(
                nameof(memberRole),
                "部材役割が不正です。");
        }

        if (selectedNestedTypeId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(selectedNestedTypeId),
                "選択された子ファミリタイプIDは1以上である必要があります。");
        }

        MemberRole = memberRole;
        SelectedNestedTypeId = selectedNestedTypeId;
    }

    public MemberRole MemberRole { get; }

    public long SelectedNestedTypeId { get; }
}
