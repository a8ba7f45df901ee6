using ObteRo.Models.VoltageDropCalculation;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ObteRo.ViewModel;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// 端子部品の取得を抽象化し、UI層（ViewModel）からRevitのドキュメント参照を排除するためのインターフェース。
    /// </summary>
    public interface ITerminalPartProvider
    {
        /// <summary>
        /// すべての有効な端子部品を取得する。
        /// </summary>
        /// <param name="trDefinitions">TR定義リスト</param>
        /// <returns>作成された端子部品のリスト</returns>
        List<TerminalPartModel> GetAllValidTerminalParts(List<TrDefinition> trDefinitions);

        /// <summary>
        /// 指定したTRに最も近い端子部品を取得する
        /// </summary>
        /// <param name="trName">TR名とメインシステム名 (例: "No.1 幹線")</param>
        /// <param name="trLocation">基準となるTRの位置</param>
        /// <param name="trDefinitions">TR定義リスト</param>
        /// <returns>最も近い端子部品、見つからない場合はnull</returns>
        TerminalPartModel FindClosestTerminalPartToTr(string trName, XYZ trLocation, List<TrDefinition> trDefinitions);

        /// <summary>
        /// Shows system number validation errors for the given TR definitions.
        /// </summary>
        void ShowSystemNumberValidationErrors(List<TrDefinition> trDefinitions);

        /// <summary>
        /// Validates the power factor values in the given TR definitions.
        /// </summary>
        void ValidatePowerFactor(List<TrDefinition> trDefinitions);

        /// <summary>
        /// Spec==TR・Node==Start の端子部品のみ返す。
        /// </summary>
        List<TerminalPartModel> GetStartTerminalPartsOnly(List<TrDefinition> trDefinitions);

        /// <summary>
        /// Spec==TR・Node==End の端子部品のみ返す。
        /// </summary>
        List<TerminalPartModel> GetEndTerminalPartsOnly(List<TrDefinition> trDefinitions);

        /// <summary>
        /// Registers a resistance and reactance pair for a busduct spec under key.
        /// RefreshImpedanceFromDict supplies the same pair for each busduct type in bulk, so both
        /// paths feed the impedance used in voltage drop.
        /// </summary>
        void SetBusductSpec(string key, double resistance, double reactance);
        /// <summary>
        /// Same as SetBusductSpec, but for cable specs keyed by cable size.
        /// </summary>
        void SetCableSpec(string key, double resistance, double reactance);

        /// <summary>
        /// 電線・ケーブルサイズを一括で設定する。
        /// </summary>
        /// <param name="Wire">DSCV線サイズ。</param>
        /// <param name="Cable">CVケーブルサイズ。</param>
        void SetCableAndWire(string Wire, string Cable);

        /// <summary>
        /// ケーブルサイズの未定義値（空値含む）をチェックし、Warningを表示する。
        /// </summary>
        void ShowCableSizeValidationErrors(List<TrDefinition> trDefinitions);

        /// <summary>
        /// 保持している端子部品の要素IDを、指定された対応表をもとに更新する。
        /// </summary>
        /// <param name="updatedMap">最新の要素対応表</param>
        void RefreshElementIds(Dictionary<ElementId, FamilyInstance> updatedMap);

        /// <summary>
        /// ダクト諸元リストからインピーダンスを設定する。
        /// </summary>
        /// <param name="busductDict">バスダクト種別ごとの抵抗・リアクタンス</param>
        void RefreshImpedanceFromDict(Dictionary<string, (double Resistance, double Reactance)> busductDict);
    }
}
