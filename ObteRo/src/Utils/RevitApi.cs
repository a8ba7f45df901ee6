using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ObteRo.Utils;

/// <summary>
/// 実行中の Revit アプリケーションへの共通アクセス。Uiapp は認可済みコマンドの実行時に設定される。
/// </summary>
public static class RevitApi
{
    public static UIApplication? Uiapp { get; set; }

    /// <summary>
    /// Read through Uiapp on every access, so it always gives the document active at that moment.
    /// </summary>
    public static UIDocument? Uidoc => Uiapp?.ActiveUIDocument;

    public static Document? Doc => Uidoc?.Document;

    /// <summary>
    /// 最後にルート割付で使用された割付寸法の文字列。
    /// </summary>
    public static string SplitLengthString { get; set; } = string.Empty;
}
