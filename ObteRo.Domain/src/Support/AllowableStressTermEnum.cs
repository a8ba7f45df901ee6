/*
 * Chooses between short-term and long-term allowable stress in the strength parameter lookups.
 */
namespace ObteRo.Domain.Support;

public enum AllowableStressTermEnum
{
    ShortTerm,
    LongTerm,
}
