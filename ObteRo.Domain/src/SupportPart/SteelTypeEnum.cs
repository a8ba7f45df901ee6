/*
 * Steel member types: Ducter, Angle, Channel and Post.
 */
namespace ObteRo.Domain.SupportPart;

public enum SteelTypeEnum
{
    Ducter,
    Angle,
    Channel,
    Post,
}
