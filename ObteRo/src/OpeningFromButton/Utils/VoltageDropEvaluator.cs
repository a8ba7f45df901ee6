using System.Collections.Generic;
using System.Linq;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Utils;

namespace ObteRo.OpeningFromButton.Utils
{
    /// <summary>
    /// 系統の許容電圧降下率を決める。
    /// </summary>
    public static class VoltageDropEvaluator
    {
        /// <summary>
        /// 系統のこう長（各行の LengthTotal の最大値, m）が 60m 以下なら設定値、
        /// それを超える場合は VoltageDropLimit の標準値（120m以下 5%, 200m以下 6%, 超 7%）を返す。
        /// </summary>
        /// <param name="rows">系統の詳細行</param>
        /// <param name="allowableVoltageDropRate">設定ファイルの許容電圧降下率（%）</param>
        /// <returns>許容電圧降下率（%）</returns>
        public static double ApplyAllowableVoltageDropRate(List<VoltageDropRowModel> rows, double allowableVoltageDropRate)
        {
            var lengths = rows.Select(r => r.LengthTotal).Where(l => !double.IsNaN(l)).ToList();
            if (lengths.Count == 0) return allowableVoltageDropRate;

            double circuitLength = lengths.Max();
            return circuitLength <= 60.0
                ? allowableVoltageDropRate
                : VoltageDropLimit.GetStandardLimit(circuitLength);
        }
    }
}
