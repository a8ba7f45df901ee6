/*
 * Role of a support structure field: none, horizontal steel, vertical steel or hanging bolt.
 */
namespace ObteRo.Domain.Support;

public enum SupportStructureFieldRoleEnum
{
    None,
    HorizontalSteel,
    VerticalSteel,
    HangingBolt,
}
