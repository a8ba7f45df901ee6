namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// 床支持鋼材配置実行に渡す入力値とする。1階につき1件で、MinColumnIndex から MaxColumnIndex までの列にまたがる。
/// </summary>
public sealed record EpsAutoModelingSupportPlacementRequest(
    string FloorLabel,
    EpsAutoModelingSupportSteelType SupportSteelType,
    int MinColumnIndex,
    int MaxColumnIndex,
    int SystemCount);
