/*
 * Holds the ten system column keys in left-to-right order as one shared list, created once and
 * exposed only as IReadOnlyList.
 */
using System.Collections.Generic;

namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// 系統列のキーを左から順に並べたもの。画面の系統列は「キー + Column」の名前で定義する。
/// </summary>
public static class EPSAutoModelingSystemColumnKeys
{
    public static IReadOnlyList<string> All { get; } =
    [
        "System1", "System2", "System3", "System4", "System5",
        "System6", "System7", "System8", "System9", "System10"
    ];
}
