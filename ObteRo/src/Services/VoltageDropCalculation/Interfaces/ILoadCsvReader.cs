using System.Collections.Generic;
using ObteRo.Models.VoltageDropCalculation.Import;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// CSVInputで読み取った結果をアプリケーション上の負荷データとして取得するインターフェース。
    /// </summary>
    public interface ILoadCsvReader
    {
        /// <summary>
        /// 指定したCSVファイルを読み込み、負荷取り込み判定に必要な項目だけを返す。
        /// </summary>
        /// <param name="filePath">読み取り対象のCSVファイルパス。</param>
        /// <returns>判定に必要な項目だけを持つ読み取り結果レコード一覧。</returns>
        IReadOnlyList<LoadImportRecord> Read(string filePath);
    }
}
