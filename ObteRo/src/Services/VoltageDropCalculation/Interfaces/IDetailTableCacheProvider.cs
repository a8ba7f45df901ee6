using System.Collections.Generic;
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// 詳細テーブルのキャッシュ管理を担うインターフェース
    /// </summary>
    public interface IDetailTableCacheProvider
    {
        /// <summary>
        /// システムIDをキーにした詳細テーブルのキャッシュ（読み取り専用）
        /// </summary>
        IReadOnlyDictionary<ElementId, List<VoltageDropRowModel>> DetailTableCache { get; }

        /// <summary>
        /// 指定システムIDのキャッシュを設定する。
        /// </summary>
        void SetCache(ElementId systemId, List<VoltageDropRowModel> rows);

        /// <summary>
        /// キャッシュを初期化する
        /// </summary>
        void Clear();
    }
}
