using ObteRo.Models.VoltageDropCalculation;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// フッターの値を構築するサービスのインターフェース
    /// </summary>
    public interface IFooterValueBuilder
    {
        /// <summary>
        /// バスダクト仕様を取得する
        /// </summary>
        /// <param name="system">対象システムのID</param>
        /// <returns>バスダクト仕様のフッターセル</returns>
        FooterCellModel GetBusductSpec(ElementId system);

        /// <summary>
        /// バスダクトサイズを取得する
        /// </summary>
        /// <param name="system">対象システムのID</param>
        /// <returns>バスダクトサイズのフッターセル</returns>
        FooterCellModel GetBusductSize(ElementId system);

        /// <summary>
        /// 材料を取得する
        /// </summary>
        /// <param name="system">対象システムのID</param>
        /// <returns>材料のフッターセル</returns>
        FooterCellModel GetMaterial(ElementId system);


        /// <summary>
        /// 最大電圧降下率を取得する
        /// </summary>
        /// <param name="system">対象システムのID</param>
        /// <returns>最大電圧降下率のフッターセル</returns>
        FooterCellModel GetMaxVoltageDropRate(ElementId system);

        /// <summary>
        /// 最大電圧降下長さを取得する
        /// </summary>
        /// <param name="system">対象システムのID</param>
        /// <returns>最大電圧降下長さのフッターセル</returns>
        FooterCellModel GetMaxVoltageDropLength(ElementId system);

        /// <summary>
        /// システム使用負荷容量を取得する
        /// </summary>
        /// <param name="system">対象システムのID</param>
        /// <param name="loads">負荷リスト</param>
        /// <param name="mainRows">主行リスト</param>
        /// <returns>システム使用負荷容量のフッターセル</returns>
        FooterCellModel GetSystemLoadCapacity(ElementId system, List<LoadModel> loads, List<SystemDiagramRowModel> mainRows);
    }
}
