namespace ObteRo.Domain.SupportPart;

/// <summary>
/// Starts at 1, so the default value 0 is not a named member.
/// </summary>
public enum MemberRole
{
    Horizontal = 1,
    Vertical,
    Diagonal,
    // Same values under the names other parts use.
    TransverseSteel = Horizontal,
    TransverseMember = Vertical,
    JointMember = Diagonal,
}
