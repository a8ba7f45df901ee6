/*
 * Support facing: forward or backward.
 */
namespace ObteRo.Domain.Support;

public enum SupportFacingEnum
{
    Forward,
    Backward,
}
