/*
 * Declares a loader whose single parameterless call returns the header settings as a
 * HeaderSettingsModel.
 */
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// 詳細テーブル設定INIファイルを読み込むインターフェース
    /// </summary>
    public interface IHeaderSettingsLoader
    {
        HeaderSettingsModel LoadIniFile();
    }
}
