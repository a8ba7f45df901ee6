using ObteRo.Models.VoltageDropCalculation;
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// TR定義取得サービスのインターフェース
    /// </summary>
    public interface ITrDefinitionProvider
    {
        /// <summary>
        /// TR定義リストを取得する
        /// </summary>
        List<TrDefinition> GetTrDefinitions();

        /// <summary>
        /// すべての幹線部品のリストからTR親ヘッダーグループを構築する。
        /// </summary>
        /// <param name="allParts">すべての幹線部品のリスト</param>
        /// <returns>親ヘッダーグループのリスト</returns>
        List<ParentColumnGroup> BuildTrGroups(List<TerminalPartModel> allParts);

        /// <summary>
        /// 全系統のElementId一覧を取得する。
        /// </summary>
        /// <param name="allParts">すべての幹線部品のリスト</param>
        /// <returns>系統のElementIdのリスト</returns>
        List<ElementId> GetAllSystemElementIds(List<TerminalPartModel> allParts);

        /// <summary>
        /// 未設定値一覧を出力する
        /// </summary>
        void ShowTrValidationErrors();
    }
}
