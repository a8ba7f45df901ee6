using Autodesk.Revit.DB;

namespace ObteRo.Models.VoltageDropCalculation
{
    /// <summary>
    /// Pairs a row index with the ElementId that identifies a column. ColumnName holds an id, not
    /// text.
    /// </summary>
    public class LoadMarkState
    {
        /// <summary>
        /// 対象の RowIndex（既存の VoltageDropRowModel.RowIndex）
        /// </summary>
        public int RowIndex { get; set; }

        /// <summary>
        /// 覚えておきたい列を識別する ElementId
        /// </summary>
        public ElementId ColumnName { get; set; }
    }
}
