/*
 * Builds a type name made of voltage, wiring, size in amperes and conductor in parentheses, always
 * with 600V. The wiring comes from the phase and cable spec. The conductor is taken from the last
 * parenthesised part of an existing type name when there is one, and is Al-Fe otherwise.
 */
using static ObteRo.Models.VoltageDropCalculation.TerminalPartModel;
using System;

namespace ObteRo.Utils
{
    /// <summary>
    /// 電線管ケーブルのタイプ名生成専用
    /// </summary>
    public static class TypeNameGenerator
    {
        private const string DefaultVoltage = "600V";
        private const string DefaultConductor = "Al-Fe";
        private const string CableSpecCvq = "CVQ";
        private const string WiringThreePhaseFourWire = "3φ4W";
        private const string WiringThreePhaseThreeWire = "3φ3W";
        private const string WiringSinglePhaseThreeWire = "1φ3W";
        private const string WiringUnknown = "Unknown";

        /// <summary>
        /// 電線管ケーブルのタイプ名文字列のみ生成
        /// 例: 600V 3φ3W 125A (Al-Fe)
        /// </summary>
        public static string Generate(PhaseType phase, string cableSpec, int busSize)
        {
            // Passing null makes GetConductor fall back to the default conductor.
            return Generate(phase, cableSpec, busSize, null);
        }

        /// <summary>
        /// 元タイプ名の末尾「(...)」内の導体素材を引き継いでタイプ名を生成する。
        /// 素材が取得できない場合はデフォルト（Al-Fe）を使う。
        /// </summary>
        public static string Generate(PhaseType phase, string cableSpec, int busSize, string sourceTypeName)
        {
            string wiring = GetWiringMethod(phase, cableSpec);
            string conductor = GetConductor(sourceTypeName);
            // For example, Three, CVQ, 400 and no source name give '600V 3φ4W 400A (Al-Fe)'.
            string name = $"{DefaultVoltage} {wiring} {busSize}A ({conductor})";
            return name;
        }

        private static string GetWiringMethod(PhaseType phase, string cableSpec)
        {
            string wiring = phase switch
            {
                PhaseType.Single => WiringSinglePhaseThreeWire,
                PhaseType.Three => cableSpec == CableSpecCvq ? WiringThreePhaseFourWire : WiringThreePhaseThreeWire,
                _ => WiringUnknown
            };
            return wiring;
        }

        private static string GetConductor(string sourceTypeName)
        {
            if (!string.IsNullOrWhiteSpace(sourceTypeName))
            {
                // Uses the last '(' and the last ')', so '600V 3φ3W 125A (Cu)' yields Cu. A name
                // whose last '(' comes after its last ')', or with only blank text between them,
                // falls back to Al-Fe.
                int openParen = sourceTypeName.LastIndexOf('(');
                int closeParen = sourceTypeName.LastIndexOf(')');
                if (openParen >= 0 && closeParen > openParen)
                {
                    string conductor = sourceTypeName.Substring(openParen + 1, closeParen - openParen - 1).Trim();
                    if (!string.IsNullOrWhiteSpace(conductor))
                    {
                        return conductor;
                    }
                }
            }
            return DefaultConductor;
        }
    }
}
