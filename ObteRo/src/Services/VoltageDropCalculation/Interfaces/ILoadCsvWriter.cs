using System.Collections.Generic;
using ObteRo.Models.VoltageDropCalculation.Export;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// CSVinputへ負荷情報を出力するためのインターフェース。
    /// </summary>
    public interface ILoadCsvWriter
    {
        /// <summary>
        /// 指定した負荷出力レコードを指定したCSVファイルへ書き出す。
        /// </summary>
        /// <param name="filePath">出力先CSVファイルパス。</param>
        /// <param name="exportRecords">CSVに出力する負荷出力レコード。</param>
        void Write(string filePath, IEnumerable<LoadExportRecord> exportRecords);
    }
}
