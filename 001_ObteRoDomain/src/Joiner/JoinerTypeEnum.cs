namespace ObteRo.Domain.Joiner;

/// <summary>
/// Default value is HLJ, the first member.
/// </summary>
public enum JoinerTypeEnum
{
    HLJ,
    VLJ,
    PJ,
    Joint,
    TF,
}
