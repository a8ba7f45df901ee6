using ObteRo.Models.VoltageDropCalculation;
using System.Collections.Generic;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// スタート端子（TR側またはPB側）から接続されたコンポーネントを
    /// 幅優先（BFS）で検索するサービスのインターフェース。
    /// </summary>
    public interface IComponentTraverseService
    {
        /// <summary>
        /// スタート端子から順次進行可能なコンポーネントをBFSで検索する。
        /// </summary>
        /// <param name="startTerminal">検索のスタート端子（TR端子またはPB端子）。</param>
        /// <returns>スタート端子から順次進行可能なコンポーネントのリスト（重複なし）。</returns>
        List<ComponentModel> GetAllConnectedComponents(TerminalPartModel startTerminal);
    }
}
