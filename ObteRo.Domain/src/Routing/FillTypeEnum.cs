namespace ObteRo.Domain.Routing;

/// <summary>
/// How a gap between two runs is filled, ordered from fewest to most bends.
/// </summary>
public enum FillTypeEnum
{
    // ギャップなし（同方向）
    NoBend,

    // ギャップあり
    OneBend,

    // ヨジレなし
    TwoBendTwistless,

    // ヨジレあり（両エルボとも）
    TwoBendTwisted,

    // 充填不可能
    Impossible,
    // Same values under the names other parts use.
    None = Impossible,
}
