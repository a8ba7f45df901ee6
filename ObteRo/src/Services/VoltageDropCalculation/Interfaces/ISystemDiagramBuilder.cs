/*
 * Declares how the system diagram table is built: main rows, footer rows from loads and main rows,
 * TR and EPS parent header groups, and TR markers. FindBottomMostTrGroupKeys yields the set of
 * (trName, trId) keys. ApplyTrMarkers takes that set together with the rows, the groups and the
 * display mode, so the key set has to be fetched before markers are applied.
 */
using ObteRo.Models.VoltageDropCalculation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObteRo.ViewModel;


namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// システム図の行とフッター行を構築するサービスのインターフェースです。
    /// </summary>
    public interface ISystemDiagramBuilder
    {
        /// <summary>
        /// システム図の主行を構築する。
        /// </summary>
        /// <returns>構築されたシステム図行のリスト</returns>
        ObservableCollection<SystemDiagramRowModel> BuildMainRows();

        /// <summary>
        /// フッター行を構築する。
        /// </summary>
        /// <returns>構築されたフッター行のリスト</returns>
        ObservableCollection<SystemDiagramRowModel> BuildFooterRows(List<LoadModel> loadModels, List<SystemDiagramRowModel> mainRows);

        /// <summary>
        /// TR親ヘッダーグループを構築して返します。
        /// </summary>
        List<ParentColumnGroup> BuildTrGroups();

        /// <summary>
        /// Takes the load models and returns their EPS parent column groups.
        /// </summary>
        List<ParentColumnGroup> BuildEpsGroups(List<LoadModel> loadModel);

        /// <summary>
        /// 行リストにTRマーカーを付与する。
        /// </summary>
        void ApplyTrMarkers(
            ObservableCollection<SystemDiagramRowModel> mainRows,
            List<ParentColumnGroup> parentGroups,
            VoltageDropCalculationViewModel.DisplayMode mode,
            HashSet<(string trName, string trId)> bottomMostTrGroupKeys);

        /// <summary>
        /// 最下段にいるTRのグループキーを取得します。
        /// </summary>
        HashSet<(string trName, string trId)> FindBottomMostTrGroupKeys();
    }
}
