namespace ObteRo.Domain.Routing;

/// <summary>
/// Incompatible marks pairs that cannot be merged.
/// </summary>
public enum JointMergePatternEnum
{
    HdHd,           // HD + HD
    ElbowHd,        // 横エルボ + HD
    ElbowElbow,     // 横エルボ + 横エルボ
    Incompatible    // 互換性なし
}
