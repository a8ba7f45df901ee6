using System.Collections.Generic;

namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// 外部イベントの最初の処理に渡す、作図対象を絞った読み取り専用の状態です。
/// </summary>
public sealed record EpsAutoModelingModelingContext(
    string EpsName,
    double PitchMm,
    string BaseFloorLabel,
    double BaseFloorZMm,
    IReadOnlyList<string> ColumnKeysInOrder,
    IReadOnlyDictionary<string, double> FloorZMmByFloor,
    IReadOnlyDictionary<string, double> SlMmByFloor,
    IReadOnlyDictionary<string, double> SlabThicknessMmByFloor,
    IReadOnlyList<EpsAutoModelingBusDuctPlacementRequest> BusDuctPlacementRequests,
    IReadOnlyList<EpsAutoModelingSupportPlacementRequest> SupportPlacementRequests,
    IReadOnlyList<EpsAutoModelingFloorSupportBracketPlacementRequest> FloorSupportBracketPlacementRequests,
    IReadOnlyList<EpsAutoModelingShaftSpanRequest> ShaftSpanRequests,
    IReadOnlyList<EpsAutoModelingBranchBoxPlacementRequest> BranchBoxPlacementRequests);
