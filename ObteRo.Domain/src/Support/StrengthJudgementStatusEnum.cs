/*
 * Strength check outcomes Ok, Warning and Ng, numbered 0 to 2.
 */
namespace ObteRo.Domain.Support;

public enum StrengthJudgementStatusEnum
{
    Ok,
    Warning,
    Ng
}
