using System.Collections.Generic;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// システム別コンポーネントマップの構築とルート長計算を担うインターフェース。
    /// </summary>
    public interface IRouteLengthCalculatorService
    {
        /// <summary>
        /// 端子部品のTrNameをキーにしたシステム別コンポーネントマップを構築する。
        /// </summary>
        /// <param name="terminals">すべての端子部品のリスト。</param>
        /// <returns>キー: TrName、値: そのシステムに含まれるコンポーネントのリスト</returns>
        Dictionary<string, List<ComponentModel>> BuildSystemComponentMap(List<TerminalPartModel> terminals);

        /// <summary>
        /// 全システム・負荷に対してルート長を計算して
        /// LoadModel に格納する。
        /// </summary>
        /// <param name="systemComponentsMap">システム別コンポーネントマップ。</param>
        /// <param name="allLoads">全負荷モデルのリスト。</param>
        void CalculateAllSystemRouteLengths(
            Dictionary<string, List<ComponentModel>> systemComponentsMap,
            List<LoadModel> allLoads);

        /// <summary>
        /// スタート端子からの水平方向のバス長を mm 値で返す。
        /// </summary>
        /// <param name="startTerminal">スタート端子（TR端子またはPB端子）。</param>
        /// <param name="allFloors">プロジェクト内のすべてのフロア。</param>
        /// <returns>水平方向の距離（mm）。</returns>
        double ComputeHorizontalBusLength(TerminalPartModel startTerminal, List<FloorModel> allFloors);
    }
}
