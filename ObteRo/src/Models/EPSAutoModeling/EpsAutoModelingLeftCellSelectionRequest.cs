namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// 左側 grid のセル選択を作図開始時に取り出すための値です。
/// </summary>
public sealed record EpsAutoModelingLeftCellSelectionRequest(
    EPSAutoModelingRowModel Row,
    string ColumnKey);
