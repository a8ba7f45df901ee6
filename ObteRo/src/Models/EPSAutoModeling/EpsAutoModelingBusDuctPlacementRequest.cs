namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// 母線ダクト配置実行に渡す入力値とする。
/// </summary>
public sealed record EpsAutoModelingBusDuctPlacementRequest(
    string ColumnKey,
    int ColumnIndex,
    string SystemName,
    string ModelType,
    string RatedCurrent,
    string WiringPattern,
    double ZBottomMm,
    double ZTopMm,
    EpsAutoModelingBusDuctEndPartKind BottomEndPartKind,
    EpsAutoModelingBusDuctEndPartKind TopEndPartKind,
    string BottomCableSize,
    string TopCableSize,
    string BottomPowerFactor,
    string TopPowerFactor);
