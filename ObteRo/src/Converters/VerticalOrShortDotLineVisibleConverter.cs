namespace ObteRo.Converters
{
    /// <summary>
    /// 縦点線。入力は VerticalOrShortLineVisibleConverter と同じ並び。
    /// セルの縦点線表示が true なら Visible（フッター行は Collapsed）。判定は横点線と同じ。
    /// </summary>
    public class VerticalOrShortDotLineVisibleConverter : TrRowAndCellDotVisibleConverter
    {
    }
}
