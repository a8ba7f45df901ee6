using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// PB-PJ関連とPB-対象システム系統の対応表を管理するサービスのインターフェース。
    /// </summary>
    public interface IPbPjMappingService
    {
        /// <summary>
        /// PBに対応する接続対象システムの系統を記録する。
        /// </summary>
        void SetSystemMapping(ElementId pbId, ElementId systemId);

        /// <summary>
        /// Lookup side of SetSystemMapping: returns the system recorded for a PB.
        /// </summary>
        ElementId GetSystemIdByPb(ElementId pbId);

        /// <summary>
        /// Removes the PB-to-system entry. PJ-PB pairs are removed through RemoveMappingByPb
        /// instead.
        /// </summary>
        void RemoveSystemMapping(ElementId pbId);

        /// <summary>
        /// PJ-PBの対応を記録する
        /// </summary>
        void SetMapping(ElementId pjId, ElementId pbId);

        /// <summary>
        /// 指定したPB IDに関連付けられているマッピングを削除する。
        /// </summary>
        void RemoveMappingByPb(ElementId pbId);

        /// <summary>
        /// PJにPBが対応付けられているかを確認する。
        /// </summary>
        bool HasPb(ElementId pjId);

        /// <summary>
        /// PJに対応付けられているPBを取得する。
        /// </summary>
        ElementId GetPb(ElementId pjId);

        /// <summary>
        /// Reverse of GetPb: returns the PJ that a PB is mapped to. Both directions must stay
        /// consistent when UpdatePbId swaps an ID.
        /// </summary>
        ElementId GetPjByPb(ElementId pbId);

        /// <summary>
        /// 全データを初期化する
        /// </summary>
        void Clear();

        /// <summary>
        /// PBの対応が変更されたときの更新を行う。（PB再配置時）
        /// </summary>
        void UpdatePbId(ElementId oldId, ElementId newId);

        /// <summary>
        /// 保持しているシステムIDを、指定された要素の対応表をもとに更新する。
        /// </summary>
        void UpdateSystemIds(System.Collections.Generic.Dictionary<ElementId, FamilyInstance> map);
    }

}
