/*
 * Holds the drawing flags for one cell of the system diagram grid, telling a bound view which
 * lines, labels and boxes to show in that cell. Most flags have a backing field and raise
 * PropertyChanged only when the value really changes, so assigning the same value again causes no
 * redraw. IsMarkVisible, IsTrLabelRow and IsTrLabelBelow are plain auto-properties that raise
 * nothing when set. The selected-column edge flags and the PJ-unavailable flag can only be changed
 * through their Set methods, which notify with the property name given explicitly.
 */
using Autodesk.Revit.DB;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObteRo.Models.VoltageDropCalculation
{
    public class SystemDiagramCellModel : INotifyPropertyChanged
    {
        public ElementId SystemName { get; set; }
        public string ColumnName { get; set; } = "";

        private bool _isTrLabelVisible;
        public bool IsTrLabelVisible
        {
            //TRの名前
            get => _isTrLabelVisible;
            set
            {
                // Comparing before assigning keeps PropertyChanged from firing for an unchanged
                // value; every notifying flag below uses the same guard.
                if (_isTrLabelVisible != value)
                {
                    _isTrLabelVisible = value;
                    // CallerMemberName supplies "IsTrLabelVisible" here, so the setters need no
                    // name string.
                    OnPropertyChanged();
                }
            }
        }
        private bool _isFeedInBoxVisible;
        public bool IsFeedInBoxVisible
        {
            //FeedInボックス
            get => _isFeedInBoxVisible;
            set
            {
                if (_isFeedInBoxVisible != value)
                {
                    _isFeedInBoxVisible = value;
                    OnPropertyChanged();
                }
            }
        }
        private bool _isVerticalLineVisible;
        public bool IsVerticalLineVisible
        {
            //縦線
            get => _isVerticalLineVisible;
            set
            {
                if (_isVerticalLineVisible != value)
                {
                    _isVerticalLineVisible = value;
                    OnPropertyChanged();
                }
            }
        }
        private bool _isVerticalDotLineVisible;
        public bool IsVerticalDotLineVisible
        {
            //Trのみからの縦計線
            get => _isVerticalDotLineVisible;
            set
            {
                if (_isVerticalDotLineVisible != value)
                {
                    _isVerticalDotLineVisible = value;
                    OnPropertyChanged();
                }
            }
        }
        private bool _isShortVerticalLine;
        public bool IsShortVerticalLine
        {
            //Trに繋がった短い縦線
            get => _isShortVerticalLine;
            set
            {
                if (_isShortVerticalLine != value)
                {
                    _isShortVerticalLine = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Auto-property without notification: a value changed after binding is not pushed to the
        /// view.
        /// </summary>
        public bool IsMarkVisible { get; set; }          //明記：plugin情報
        private bool _isHorizontalLineVisible;
        public bool IsHorizontalLineVisible
        {
            //TRへの渡り線
            get => _isHorizontalLineVisible;
            set
            {
                if (_isHorizontalLineVisible != value)
                {
                    _isHorizontalLineVisible = value;
                    OnPropertyChanged();
                }
            }
        }
        private bool _isHorizontalDotLineVisible;
        public bool IsHorizontalDotLineVisible
        {
            //単体負荷にかかっている渡り線
            get => _isHorizontalDotLineVisible;
            set
            {
                if (_isHorizontalDotLineVisible != value)
                {
                    _isHorizontalDotLineVisible = value;
                    OnPropertyChanged();
                }
            }
        }
        public bool IsTrLabelRow { get; set; }        // TRを配置する行
        public bool IsTrLabelBelow { get; set; }      // Feedinの縦線を延ばす処理 の判定に使用

        // PJ回収率判定
        public bool IsTopOfSelectedColumn { get; private set; }

        /// <summary>
        /// A private setter plus this method keeps writes in one place; the name is passed
        /// explicitly because CallerMemberName would give "SetTopEdge" here.
        /// </summary>
        public void SetTopEdge(bool isTop)
        {
            if (IsTopOfSelectedColumn != isTop)
            {
                IsTopOfSelectedColumn = isTop;
                OnPropertyChanged(nameof(IsTopOfSelectedColumn));
            }
        }
        public bool IsBottomOfSelectedColumn { get; private set; }

        public void SetBottomEdge(bool isBottom)
        {
            if (IsBottomOfSelectedColumn != isBottom)
            {
                IsBottomOfSelectedColumn = isBottom;
                OnPropertyChanged(nameof(IsBottomOfSelectedColumn));
            }
        }
        public bool IsPjUnavailable { get; private set; }

        /// <summary>
        /// Follows the same change-only notification as the edge setters above.
        /// </summary>
        public void SetPjUnavailable(bool isUnavailable)
        {
            if (IsPjUnavailable != isUnavailable)
            {
                IsPjUnavailable = isUnavailable;
                OnPropertyChanged(nameof(IsPjUnavailable));
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Public, so other code can raise a change for any property name; a null name is passed
        /// through as given.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
