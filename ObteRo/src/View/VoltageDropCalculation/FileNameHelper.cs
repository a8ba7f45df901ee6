/*
 * Replaces each character the platform forbids in file names with an underscore, then trims outer
 * whitespace, so "a/b " becomes "a_b".
 */
using System.IO;
using System.Linq;

namespace ObteRo.View.VoltageDropCalculation
{
    /// <summary>
    /// ファイル名の補助処理。
    /// </summary>
    public static class FileNameHelper
    {
        /// <summary>
        /// ファイル名に使えない文字を "_" に置き換え、前後の空白を除く。
        /// </summary>
        public static string Sanitize(string name)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray()).Trim();
        }
    }
}
