/*
 * Carries the settings needed to add one mark column to the system diagram grid, as plain settable
 * properties with no logic of their own.
 */
using System.Collections.Generic;
using System.Windows;
using ObteRo.ViewModel;

namespace ObteRo.Models.VoltageDropCalculation
{
    /// <summary>
    /// 系統線図のDataGridに明記列を追加する時に必要な引数を格納するためのクラス
    /// </summary>
    public class MarkColumnOptions
    {
        /// <summary>列見出し名（親列名、または明記名）</summary>
        public string Header { get; set; } = string.Empty;

        /// <summary>セルバインド先プロパティ名</summary>
        public string BindingPath { get; set; } = string.Empty;

        /// <summary>親ヘッダー名（親列名）</summary>
        public string? ParentHeader { get; set; }

        public string TrId { get; set; } = "";
        /// <summary>
        /// Tuples compare by both parts, so the same parent header under two TrId values counts as
        /// two entries; each instance starts with its own empty set unless a shared one is
        /// assigned.
        /// </summary>
        public HashSet<(string ParentHeader, string TrId)> RenderedParentHeaders { get; set; } = new();
        public FrameworkElement? ResourceScope { get; set; }
        public VoltageDropCalculationViewModel.DisplayMode DisplayMode { get; set; }
        public bool IsTrLabelColumn { get; set; }

        /// <summary>明記列が最下位のTR列のグループに属しているかどうか</summary>
        public bool IsInBottomMostTrGroup { get; set; }
    }
}
