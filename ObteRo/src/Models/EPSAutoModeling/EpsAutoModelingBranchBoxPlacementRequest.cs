namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// 分電盤・CT箱配置実行に渡す入力値とする。
/// </summary>
public sealed record EpsAutoModelingBranchBoxPlacementRequest(
    string FloorLabel,
    int ColumnIndex,
    string SystemName,
    string ModelType,
    int TierIndex,
    int Af,
    string DemandFactor,
    bool IsReverseConnection);
