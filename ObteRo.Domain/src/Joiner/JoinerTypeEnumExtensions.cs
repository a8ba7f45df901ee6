/*
 * Classifies joiner types: FHJ and FVJ count as both elbows and convertible, Joint is convertible
 * but not an elbow, and every other value is neither.
 */
namespace ObteRo.Domain.Joiner;

public static class JoinerTypeEnumExtensions
{
    public static bool IsConvertible(this JoinerTypeEnum joinerType)
    {
        return joinerType == JoinerTypeEnum.FHJ
            || joinerType == JoinerTypeEnum.FVJ
            || joinerType == JoinerTypeEnum.Joint;
    }

    public static bool IsElbow(this JoinerTypeEnum joinerType)
    {
        return joinerType == JoinerTypeEnum.FHJ
            || joinerType == JoinerTypeEnum.FVJ;
    }
}
