/*
 * Represents one row of the system diagram grid, which can be a load row, a TR row, a TR merged
 * row, a feed-in row or a footer row, with its cells keyed by column name. Load,
 * IsUnderLineVisible and MarkColumnElementId notify on change. The derived flags IsUnmarkedRow and
 * IsLoadCapacityInvalid are re-announced from the setters they depend on. The constructor creates
 * the TR definition list, the footer and the cell dictionary, so these are non-null on a new row.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObteRo.Models.VoltageDropCalculation
{
    public class SystemDiagramRowModel : INotifyPropertyChanged
    {
        public FloorModel Floor { get; set; }
        private LoadModel? _load;
        public LoadModel? Load
        {
            get => _load;
            set
            {
                // Also raises IsUnmarkedRow and IsLoadCapacityInvalid, since both read Load and
                // have no setter of their own; with no load the lifted comparison null > 0 is
                // false, so IsLoadCapacityInvalid is false.
                if (_load != value)
                {
                    _load = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsUnmarkedRow));
                    OnPropertyChanged(nameof(IsLoadCapacityInvalid));
                }
            }
        }
        private bool _isUndeLineVisible;
        public bool IsUnderLineVisible
        {
            get => _isUndeLineVisible;
            set
            {
                if (_isUndeLineVisible != value)
                {
                    _isUndeLineVisible = value;
                    OnPropertyChanged();
                }
            }
        }
        public TrDefinition? Tr { get; set; }
        public List<TrDefinition> TrDefinitions { get; set; }
        public FooterModel Footer { get; set; }
        public bool IsFooterRow { get; set; }         // フッター行用
        public bool IsTrRow { get; set; }             // TR行用
        public bool IsTrMergedRow { get; set; }       // TR追加行用
        public bool IsFeedInRow { get; set; }         // フィードイン行用
        public double FeedInElevation { get; set; }             // 専用に使用
        /// <summary>
        /// A row counts as unmarked only with a load, no mark column id, and none of the TR,
        /// feed-in or footer flags; those flags raise no notification, so bindings learn of a new
        /// value only when Load or MarkColumnElementId announces it.
        /// </summary>
        public bool IsUnmarkedRow =>                 // 明記対象外
            Load != null
            && MarkColumnElementId == null
            && !IsTrRow && !IsFeedInRow && !IsFooterRow;
        /// <summary>
        /// Changed only through SetLoadOverMax, which notifies only when the value differs.
        /// </summary>
        public bool IsLoadCurrentOver { get; private set; }                     // 負荷定格電流
        // LoadModel に CapacityValidationMessages が存在する場合
        public bool IsLoadCapacityInvalid =>
            Load?.CapacityValidationMessages.Count > 0;
        private ElementId _markColumnElementId;
        public ElementId MarkColumnElementId
        {
            get => _markColumnElementId;
            set
            {
                if (_markColumnElementId != value)
                {
                    _markColumnElementId = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsUnmarkedRow));
                }
            }
        }
        public string DisplayFloorName { get; set; } = string.Empty;
        public string? SystemName { get; set; }       // 行が属する明記SystemName
        public LoadModel? OriginalLoad { get; set; }
        public string? TrGroupName { get; set; }
        public string? TrId { get; set; }
        public Dictionary<string, SystemDiagramCellModel> Cells { get; set; }
        public SystemDiagramRowModel()
        {
            TrDefinitions = new List<TrDefinition>();
            Footer = new FooterModel();
            Cells = new Dictionary<string, SystemDiagramCellModel>();
        }
        public void SetLoadOverMax(bool value)
        {
            if (IsLoadCurrentOver == value) return;
            IsLoadCurrentOver = value;
            OnPropertyChanged(nameof(IsLoadCurrentOver));
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
