/*
 * Represents one in-scope or out-of-scope verdict, and the constructor enforces that a reason is
 * present exactly when the verdict is out of scope.
 */
using System;

namespace ObteRo.Domain.Seismic;

public sealed record SeismicTargetScopeUsageDecisionValueObject
{
    public SeismicTargetScopeUsageDecisionValueObject(bool isInScope, SeismicOutOfScopeReasonEnum? outOfScopeReason = null)
    {
        // For example, (true, null) and (false, someReason) succeed, while (true, someReason) and
        // (false) throw ArgumentException.
        if (isInScope && outOfScopeReason is not null)
        {
            throw new ArgumentException("対象範囲内の判定に理由は指定できません。", nameof(outOfScopeReason));
        }

        if (!isInScope && outOfScopeReason is null)
        {
            throw new ArgumentException("対象範囲外の判定には理由が必要です。", nameof(outOfScopeReason));
        }

        IsInScope = isInScope;
        OutOfScopeReason = outOfScopeReason;
    }

    public bool IsInScope { get; }

    public SeismicOutOfScopeReasonEnum? OutOfScopeReason { get; }
}
