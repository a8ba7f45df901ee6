/*
 * Declares how detail table rows are built, either blank or from a system diagram row.
 */
using System.Collections.ObjectModel;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// RowModel構築サービスのインターフェース
    /// </summary>
    public interface IDetailTableBuilder
    {
        /// <summary>
        /// 空の行を生成する
        /// </summary>
        VoltageDropRowModel BuildEmptyRow();

        /// <summary>
        /// Takes the number of rows wanted and returns them in an observable collection, which
        /// raises change notifications as items are added or removed.
        /// </summary>
        ObservableCollection<VoltageDropRowModel> BuildEmptyRows(int count);

        /// <summary>
        /// システム図の行からRowModelを構築する
        /// </summary>
        VoltageDropRowModel BuildRowFromMain(SystemDiagramRowModel mainRow);
    }
}
