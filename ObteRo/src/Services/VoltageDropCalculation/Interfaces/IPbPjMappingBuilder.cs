using ObteRo.Models.VoltageDropCalculation;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// IPbPjMappingServiceの初期化（コンポーネント走査・TerminalPartModel）。
    /// </summary>
    public interface IPbPjMappingBuilder
    {
        /// <summary>
        /// 全システムのコンポーネントからPB-PJ対応表を構築する。
        /// </summary>
        void BuildFromComponents(
            Dictionary<string, List<ComponentModel>> systemComponentsMap,
            List<TerminalPartModel> terminalParts);
    }
}
