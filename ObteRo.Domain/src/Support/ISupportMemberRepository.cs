/*
 * Returns a support's member element ids as a dictionary grouped by member role.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.SupportPart;

namespace ObteRo.Domain.Support;

public interface ISupportMemberRepository
{
    IReadOnlyDictionary<MemberRole, IReadOnlyList<ElementIdValueObject>> GetMemberElementIds(ElementIdValueObject supportElementId);
}
