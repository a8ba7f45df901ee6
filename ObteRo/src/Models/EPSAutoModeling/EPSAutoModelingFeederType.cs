/*
 * Defines the fixed set of feeder type labels as string constants, exposes them in display order
 * through Options, and sorts a label into categories with exact ordinal comparisons. The
 * predicates overlap: the two upper and the two lower entry types count both as cable feed-ins and
 * as upper or lower end types.
 */
using System;
using System.Collections.Generic;

namespace ObteRo.Models.EPSAutoModeling;

public static class EPSAutoModelingFeederType
{
    public const string Unset = "未設定";
    public const string Feeder = "フィーダ";
    public const string EndUpper = "エンド(上端)";
    public const string EndLower = "エンド(下端)";
    public const string BottomEntryUpper = "下面入線(上端)";
    public const string BottomEntryLower = "下面入線(下端)";
    public const string SideEntryUpper = "側面入線(上端)";
    public const string SideEntryLower = "側面入線(下端)";
    public const string BranchNormal = "分岐(正接続)";
    public const string BranchReverse = "分岐(逆接続)";

    /// <summary>
    /// Options lists all ten constants, with Unset first.
    /// </summary>
    public static IReadOnlyList<string> Options { get; } =
    [
        Unset,
        Feeder,
        EndUpper,
        EndLower,
        BottomEntryUpper,
        BottomEntryLower,
        SideEntryUpper,
        SideEntryLower,
        BranchNormal,
        BranchReverse
    ];

    public static bool IsBranch(string? feederType)
    {
        // Ordinal comparison requires an exact match, so null, differently spaced or partial text
        // is never a branch. The same holds for every other predicate below except IsConfigured.
        return string.Equals(feederType, BranchNormal, StringComparison.Ordinal)
            || string.Equals(feederType, BranchReverse, StringComparison.Ordinal);
    }

    public static bool IsCableFeedIn(string? feederType)
    {
        return string.Equals(feederType, BottomEntryUpper, StringComparison.Ordinal)
            || string.Equals(feederType, BottomEntryLower, StringComparison.Ordinal)
            || string.Equals(feederType, SideEntryUpper, StringComparison.Ordinal)
            || string.Equals(feederType, SideEntryLower, StringComparison.Ordinal);
    }

    public static bool IsLowerCableFeedIn(string? feederType)
    {
        return string.Equals(feederType, BottomEntryLower, StringComparison.Ordinal)
            || string.Equals(feederType, SideEntryLower, StringComparison.Ordinal);
    }

    public static bool IsUpperCableFeedIn(string? feederType)
    {
        return string.Equals(feederType, BottomEntryUpper, StringComparison.Ordinal)
            || string.Equals(feederType, SideEntryUpper, StringComparison.Ordinal);
    }

    /// <summary>
    /// Upper end types are EndUpper plus the two upper cable feed-ins, so IsUpperCableFeedIn
    /// implies IsUpperEndType but not the reverse. Lower end types follow the same pattern.
    /// </summary>
    public static bool IsUpperEndType(string? feederType)
    {
        return string.Equals(feederType, EndUpper, StringComparison.Ordinal)
            || string.Equals(feederType, BottomEntryUpper, StringComparison.Ordinal)
            || string.Equals(feederType, SideEntryUpper, StringComparison.Ordinal);
    }

    public static bool IsLowerEndType(string? feederType)
    {
        return string.Equals(feederType, EndLower, StringComparison.Ordinal)
            || string.Equals(feederType, BottomEntryLower, StringComparison.Ordinal)
            || string.Equals(feederType, SideEntryLower, StringComparison.Ordinal);
    }

    public static bool IsConfigured(string? feederType)
    {
        // Any non-blank text other than Unset counts as configured, even text that is not in
        // Options.
        return !string.IsNullOrWhiteSpace(feederType) && !string.Equals(feederType, Unset, StringComparison.Ordinal);
    }
}
