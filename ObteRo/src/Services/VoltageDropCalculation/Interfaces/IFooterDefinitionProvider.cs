using System.Collections.Generic;

using ObteRo.Models.VoltageDropCalculation;
namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// フッター定義を取得するサービスのインターフェース
    /// </summary>
    public interface IFooterDefinitionProvider
    {
        /// <summary>
        /// フッター行名のリストを取得する
        /// </summary>
        /// <returns>フッター行名のリスト</returns>
        List<FooterRowName> GetFooterRowNames();
    }
}
