/*
 * Backs an editing grid for automatic EPS modeling, built from the column layout service's default
 * system columns and one detail row per floor row spec, with one footer row appended after them.
 * Edits to header fields, cells, rows and whole systems are handed to injected services. After
 * each edit, the view model re-derives cell visuals, floor-bottom markers, footer cumulative
 * lengths and floor-height warnings. It then raises property-change notifications and view
 * requests. The selected column key lives in the selection service and is read back on every call.
 * Modeling first validates, then optionally confirms warnings, then builds a context from the
 * visible columns and hands it to the modeling service, whose callbacks close or reshow the
 * window.
 */
using ObteRo.Models.EPSAutoModeling;
using ObteRo.Services.EPSAutoModeling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.ViewModel
{
    /// <summary>
    /// Implements INotifyPropertyChanged for bindings and IDisposable to release the modeling
    /// service. All UI interaction goes outward through the Request events and the RequestConfirm
    /// delegate, so the view model never handles windows itself.
    /// </summary>
    public sealed class EPSAutoModelingViewModel : System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Supplies input limits, the default pitch, the interdependent option lists and text
        /// normalization; the limit and option properties below forward to it.
        /// </summary>
        private readonly EpsAutoModelingOptionResolver _optionResolver;

        private readonly EPSAutoModelingCellVisualService _cellVisualService;

        private readonly EPSAutoModelingSupportLayoutService _supportLayoutService;

        private readonly EPSAutoModelingColumnLayoutService _columnLayoutService;

        private readonly EPSAutoModelingTableOperationService _tableOperationService;

        private readonly EPSAutoModelingSelectionService _selectionService;

        private readonly EPSAutoModelingRowUpdateService _rowUpdateService;

        private readonly IEpsAutoModelingFloorService _floorService;

        private readonly IEpsAutoModelingModelingService _modelingService;

        private readonly IEpsAutoModelingModelingContextBuilder _contextBuilder;

        /// <summary>
        /// Created here rather than injected; its FindViolations result is cached in
        /// _floorHeightViolations each time cumulative lengths are recomputed.
        /// </summary>
        private readonly EpsAutoModelingFloorHeightValidationService _floorHeightValidationService = new EpsAutoModelingFloorHeightValidationService();

        private string _epsName = string.Empty;

        /// <summary>
        /// Stored in millimetres; the constructor seeds it from the resolver's PitchDefaultMm, and
        /// it is passed into every modeling context built by this class.
        /// </summary>
        private double _pitchMm;

        /// <summary>
        /// Case-insensitive lookup from column KeyName to column object, refilled by the column
        /// layout service from Columns. TryGetSelectedColumn and display-name resolution depend on
        /// it, so it has to be rebuilt whenever Columns is replaced.
        /// </summary>
        private readonly Dictionary<string, EPSAutoModelingColumnModel> _columnsByKey = new Dictionary<string, EPSAutoModelingColumnModel>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Result of the last floor-height check. ValidateFloorHeightRequirements reads this cached
        /// list rather than recomputing it, so modeling validation reflects the state at the most
        /// recent UpdateSystemCumulativeLengths run.
        /// </summary>
        private IReadOnlyList<EpsAutoModelingFloorHeightViolation> _floorHeightViolations = Array.Empty<EpsAutoModelingFloorHeightViolation>();

        private bool _isDetailVisible = true;

        /// <summary>
        /// Guards Dispose so the modeling service is disposed at most once.
        /// </summary>
        private bool _disposed;

        public event EventHandler? RequestClose;

        public event EventHandler? RequestHide;

        public event EventHandler? RequestShow;

        /// <summary>
        /// Receives notifications forwarded from the modeling service during a run;
        /// RequestBlockingNotification instead carries validation and start-up errors raised by
        /// ExecuteModeling.
        /// </summary>
        public event Action<EpsAutoModelingNotification>? RequestNotification;

        public event Action<EpsAutoModelingNotification>? RequestBlockingNotification;

        public event Action<EpsAutoModelingViewRefreshTarget>? RequestViewRefresh;

        public event Action<EpsAutoModelingLeftCellSelectionRequest>? RequestLeftCellSelection;

        public event Action? RequestLeftSelectionClear;

        /// <summary>
        /// Called with a message and a caption before overwriting or deleting content and before
        /// modeling with warnings. Every caller treats a null delegate as consent through ?? true,
        /// so without a handler the operation goes ahead.
        /// </summary>
        public Func<string, string, bool>? RequestConfirm { get; set; }

        /// <summary>
        /// True from just before StartModeling is called until the completion or cancel callback
        /// runs; each failure branch in ExecuteModeling sets it back to false.
        /// </summary>
        public bool IsModelingQueued { get; private set; }

        public int EpsNameMaxUnits => _optionResolver.EpsNameMaxUnits;

        public int SystemNameMaxUnits => _optionResolver.SystemNameMaxUnits;

        public int PitchMinMm => _optionResolver.PitchMinMm;

        public int PitchMaxMm => _optionResolver.PitchMaxMm;

        public string EpsName
        {
            get
            {
                return _epsName;
            }
            set
            {
                if (!(_epsName == value))
                {
                    _epsName = value;
                    OnPropertyChanged("EpsName");
                }
            }
        }

        public double PitchMm
        {
            get
            {
                return _pitchMm;
            }
            set
            {
                // Differences below 0.0001 mm count as equal and raise no notification; for
                // example, changing 1500 to 1500.00005 is ignored.
                if (!(Math.Abs(_pitchMm - value) < 0.0001))
                {
                    _pitchMm = value;
                    OnPropertyChanged("PitchMm");
                }
            }
        }

        /// <summary>
        /// BuildRows fills this with detail rows in floor order and appends the footer row last;
        /// the validations treat the first and last configured rows in this order as the top and
        /// bottom of a system.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<EPSAutoModelingRowModel> Rows { get; } = new System.Collections.ObjectModel.ObservableCollection<EPSAutoModelingRowModel>();

        public System.Collections.ObjectModel.ObservableCollection<EPSAutoModelingColumnModel> Columns { get; } = new System.Collections.ObjectModel.ObservableCollection<EPSAutoModelingColumnModel>();

        /// <summary>
        /// Re-evaluated on every read, so bindings only see inserted or deleted rows after a
        /// DetailRows change notification makes them read it again.
        /// </summary>
        public IEnumerable<EPSAutoModelingRowModel> DetailRows => Rows.Where((EPSAutoModelingRowModel row) => !row.IsFooterRow);

        /// <summary>
        /// The four option lists depend on one another. Model types depend on the selected wiring
        /// method and rated current. Rated currents depend on model type and wiring. Wiring methods
        /// depend on model type and rated current. Feeder types depend on model type alone. Each
        /// header setter below re-announces exactly the lists that read the value it changed.
        /// </summary>
        public IReadOnlyList<string> DetailModelTypeOptions => _optionResolver.GetAvailableDetailModelTypeOptions(SelectedColumnWiringMethod, SelectedColumnRatedCurrent);

        public IReadOnlyList<string> DetailRatedCurrentOptions => _optionResolver.GetAvailableDetailRatedCurrentOptions(SelectedColumnModelType, SelectedColumnWiringMethod);

        public IReadOnlyList<string> DetailWiringMethodOptions => _optionResolver.GetAvailableDetailWiringMethodOptions(SelectedColumnModelType, SelectedColumnRatedCurrent);

        public IReadOnlyList<string> DetailFeederTypeOptions => _optionResolver.GetAvailableDetailFeederTypeOptions(SelectedColumnModelType);

        public IReadOnlyList<string> DetailCableFeedInWireSizeOptions => _optionResolver.DetailCableFeedInWireSizeOptions;

        /// <summary>
        /// Exposes the same dictionary instance, so bindings that index into it refresh only when a
        /// ColumnsByKey notification is raised; the header setters raise it after editing a column.
        /// </summary>
        public IReadOnlyDictionary<string, EPSAutoModelingColumnModel> ColumnsByKey => _columnsByKey;

        public string SelectedColumnSystemName
        {
            get
            {
                if (!TryGetSelectedColumn(out var column) || column == null)
                {
                    return string.Empty;
                }
                return column.Name;
            }
            set
            {
                if (!TryGetSelectedColumn(out var column) || column == null)
                {
                    return;
                }
                // The comparison uses the normalized text, so input that normalizes to the current
                // name changes nothing and raises nothing.
                string normalizedText = _optionResolver.NormalizeSystemName(value);
                if (!(column!.Name == normalizedText))
                {
                    column!.Name = normalizedText;
                    // Recomputing cumulative lengths also rebuilds the modeling context and the
                    // floor-height warnings from the current header values.
                    UpdateSystemCumulativeLengths();
                    OnPropertyChanged("SelectedColumnSystemName");
                    OnPropertyChanged("ColumnsByKey");
                }
            }
        }

        public string SelectedColumnModelType
        {
            get
            {
                if (!TryGetSelectedColumn(out var column) || column == null)
                {
                    return string.Empty;
                }
                return column.BusductType;
            }
            set
            {
                // The assignment has to come before NormalizeSelectedColumnFeederTypes, because
                // that method reads DetailFeederTypeOptions, which is derived from the new model
                // type; branch capacity options are likewise resolved from the new type.
                if (TryGetSelectedColumn(out var column) && column != null && !(column!.BusductType == value))
                {
                    column!.BusductType = value;
                    NormalizeSelectedColumnFeederTypes();
                    ApplyBranchCapacityOptionsToRows();
                    UpdateSystemCumulativeLengths();
                    OnPropertyChanged("SelectedColumnModelType");
                    OnPropertyChanged("ColumnsByKey");
                    OnPropertyChanged("DetailRatedCurrentOptions");
                    OnPropertyChanged("DetailWiringMethodOptions");
                    OnPropertyChanged("DetailFeederTypeOptions");
                }
            }
        }

        public string SelectedColumnRatedCurrent
        {
            get
            {
                if (!TryGetSelectedColumn(out var column) || column == null)
                {
                    return string.Empty;
                }
                return column.RatedCurrent;
            }
            set
            {
                // Rated current does not feed the feeder-type or branch-capacity options here, so
                // only the model-type and wiring lists are re-announced.
                if (TryGetSelectedColumn(out var column) && column != null && !(column!.RatedCurrent == value))
                {
                    column!.RatedCurrent = value;
                    UpdateSystemCumulativeLengths();
                    OnPropertyChanged("SelectedColumnRatedCurrent");
                    OnPropertyChanged("ColumnsByKey");
                    OnPropertyChanged("DetailModelTypeOptions");
                    OnPropertyChanged("DetailWiringMethodOptions");
                }
            }
        }

        public string SelectedColumnWiringMethod
        {
            get
            {
                if (!TryGetSelectedColumn(out var column) || column == null)
                {
                    return string.Empty;
                }
                return column.WiringPattern;
            }
            set
            {
                // Wiring method feeds the model-type and rated-current option lists, so only those
                // two are re-announced along with the header value.
                if (TryGetSelectedColumn(out var column) && column != null && !(column!.WiringPattern == value))
                {
                    column!.WiringPattern = value;
                    UpdateSystemCumulativeLengths();
                    OnPropertyChanged("SelectedColumnWiringMethod");
                    OnPropertyChanged("ColumnsByKey");
                    OnPropertyChanged("DetailModelTypeOptions");
                    OnPropertyChanged("DetailRatedCurrentOptions");
                }
            }
        }

        public bool IsDetailVisible
        {
            get
            {
                return _isDetailVisible;
            }
            set
            {
                if (_isDetailVisible != value)
                {
                    _isDetailVisible = value;
                    OnPropertyChanged("IsDetailVisible");
                }
            }
        }

        /// <summary>
        /// Both copy flags are owned by the table operation service; this class only re-announces
        /// them after copy operations.
        /// </summary>
        public bool HasCopiedSystemData => _tableOperationService.HasCopiedSystemData;

        public bool HasCopiedBranchCellData => _tableOperationService.HasCopiedBranchCellData;

        /// <summary>
        /// Each Can flag is recomputed by the selection service on read; NotifyCommandStateChanged
        /// raises all eight together after selection or clipboard changes.
        /// </summary>
        public bool CanAddSystem => _selectionService.CanAddSystem();

        public bool CanCopySystem => _selectionService.CanCopySystem();

        public bool CanPasteSystem => _selectionService.CanPasteSystem(HasCopiedSystemData);

        public bool CanDeleteSystem => _selectionService.CanDeleteSystem();

        public bool CanCopyBranch => _selectionService.CanCopyBranch();

        public bool CanPasteBranch => _selectionService.CanPasteBranch(HasCopiedBranchCellData);

        public bool CanAddRow => _selectionService.CanAddRow();

        public bool CanDeleteRow => _selectionService.CanDeleteRow();

        public EPSAutoModelingRowModel? SelectedDetailRow => _selectionService.SelectedDetailRow;

        /// <summary>
        /// Every service is required, and a null one throws ArgumentNullException. Columns are
        /// built before rows because each row is created from the Columns collection. Branch
        /// capacity options are applied last; that call changes nothing while no column key is
        /// selected.
        /// </summary>
        public EPSAutoModelingViewModel(IEpsAutoModelingFloorService floorService, IEpsAutoModelingModelingService modelingService, IEpsAutoModelingModelingContextBuilder contextBuilder, EPSAutoModelingCellVisualService cellVisualService, EPSAutoModelingSupportLayoutService supportLayoutService, EPSAutoModelingColumnLayoutService columnLayoutService, EPSAutoModelingTableOperationService tableOperationService, EPSAutoModelingSelectionService selectionService, EPSAutoModelingRowUpdateService rowUpdateService, EpsAutoModelingOptionResolver optionResolver)
        {
            _floorService = floorService ?? throw new ArgumentNullException("floorService");
            _modelingService = modelingService ?? throw new ArgumentNullException("modelingService");
            _contextBuilder = contextBuilder ?? throw new ArgumentNullException("contextBuilder");
            _cellVisualService = cellVisualService ?? throw new ArgumentNullException("cellVisualService");
            _supportLayoutService = supportLayoutService ?? throw new ArgumentNullException("supportLayoutService");
            _columnLayoutService = columnLayoutService ?? throw new ArgumentNullException("columnLayoutService");
            _tableOperationService = tableOperationService ?? throw new ArgumentNullException("tableOperationService");
            _selectionService = selectionService ?? throw new ArgumentNullException("selectionService");
            _rowUpdateService = rowUpdateService ?? throw new ArgumentNullException("rowUpdateService");
            _optionResolver = optionResolver ?? throw new ArgumentNullException("optionResolver");
            _pitchMm = _optionResolver.PitchDefaultMm;
            BuildColumns();
            BuildRows();
            ApplyBranchCapacityOptionsToRows();
        }

        /// <summary>
        /// Replaces Columns with the layout service's defaults and refills the key lookup so that
        /// TryGetSelectedColumn resolves to the new column objects.
        /// </summary>
        private void BuildColumns()
        {
            Columns.Clear();
            foreach (EPSAutoModelingColumnModel item in _columnLayoutService.CreateDefaultColumns())
            {
                Columns.Add(item);
            }
            RebuildColumnsByKey();
            OnPropertyChanged("ColumnsByKey");
        }

        private void RebuildColumnsByKey()
        {
            _columnLayoutService.RebuildColumnsByKey(Columns, _columnsByKey);
        }

        /// <summary>
        /// Pushes a column key into the selection service and every row, including the footer, then
        /// re-announces all header values and option lists read through the selected column. The
        /// ordinal comparison treats a key differing only in letter case as a change, even though
        /// the column lookup ignores case. Passing force re-runs everything for an unchanged key.
        /// Null clears the selection, after which the header properties return empty strings.
        /// </summary>
        public void UpdateSelectedColumnKey(string? columnKey, bool force = false)
        {
            if (force || !string.Equals(_selectionService.SelectedColumnKey, columnKey, StringComparison.Ordinal))
            {
                _selectionService.SetSelectedColumnKey(columnKey);
                foreach (EPSAutoModelingRowModel row in Rows)
                {
                    row.SetSelectedDetailColumnKey(columnKey);
                }
                OnPropertyChanged("SelectedColumnSystemName");
                OnPropertyChanged("SelectedColumnModelType");
                OnPropertyChanged("SelectedColumnRatedCurrent");
                OnPropertyChanged("SelectedColumnWiringMethod");
                OnPropertyChanged("DetailModelTypeOptions");
                OnPropertyChanged("DetailRatedCurrentOptions");
                OnPropertyChanged("DetailWiringMethodOptions");
                OnPropertyChanged("DetailFeederTypeOptions");
                // Branch capacity options follow the selected column's model type, so they are
                // reapplied for the new selection; a null or blank key leaves each row's options
                // as they were.
                ApplyBranchCapacityOptionsToRows();
                OnPropertyChanged("DetailRows");
                NotifyCommandStateChanged();
            }
        }

        /// <summary>
        /// The selection service updates its state from the context and reports whether detail
        /// visibility changed. The column key is then forced through so rows resync even when the
        /// key is unchanged, which also raises the command states. SelectedDetailRow is
        /// re-announced only when visibility changed.
        /// </summary>
        public void UpdateInteractionState(EpsAutoModelingSelectionContext selectionContext)
        {
            ArgumentNullException.ThrowIfNull(selectionContext, "selectionContext");
            bool visibilityChanged = _selectionService.UpdateSelection(selectionContext, Rows);
            UpdateSelectedColumnKey(selectionContext.SelectedColumnKey, force: true);
            if (visibilityChanged)
            {
                OnPropertyChanged("SelectedDetailRow");
                NotifyCommandStateChanged();
            }
        }

        /// <summary>
        /// Returns false for a null or blank selected key and for a key missing from the lookup;
        /// because the lookup ignores case, keys that differ only in case resolve to the same
        /// column.
        /// </summary>
        private bool TryGetSelectedColumn(out EPSAutoModelingColumnModel? column)
        {
            column = null;
            return !string.IsNullOrWhiteSpace(_selectionService.SelectedColumnKey) && _columnsByKey.TryGetValue(_selectionService.SelectedColumnKey!, out column);
        }

        /// <summary>
        /// Content detection is left to the table operation service. When no selected column
        /// resolves, the result is false, which makes ConfirmDeleteSelectedSystem skip its prompt.
        /// </summary>
        public bool SelectedSystemHasAnyContent()
        {
            if (!TryGetSelectedColumn(out EPSAutoModelingColumnModel? column))
            {
                return false;
            }
            if (column == null)
            {
                return false;
            }
            return _tableOperationService.HasAnySystemContent(column, Rows);
        }

        /// <summary>
        /// Without a resolvable selected column, nothing is copied and no notification is raised.
        /// </summary>
        public void CopySelectedSystem()
        {
            if (!TryGetSelectedColumn(out EPSAutoModelingColumnModel? column))
            {
                return;
            }
            if (column != null)
            {
                _tableOperationService.CopySystem(column, Rows);
                OnPropertyChanged("HasCopiedSystemData");
                OnPropertyChanged("HasCopiedBranchCellData");
                NotifyCommandStateChanged();
            }
        }

        /// <summary>
        /// Requires both copied system data and a resolvable selected column. The two row callbacks
        /// let the service point each row at the target column before writing and recompute its
        /// derived values afterwards. The whole grid is then rebuilt, because a pasted system can
        /// change values, markers and lengths across many rows.
        /// </summary>
        public void PasteToSelectedSystem()
        {
            if (!_tableOperationService.HasCopiedSystemData || !TryGetSelectedColumn(out EPSAutoModelingColumnModel? column))
            {
                return;
            }
            if (column != null)
            {
                _tableOperationService.PasteSystem(column, Rows, BeforeApplyRowDetailValues, AfterApplyRowDetailValues);
                RebuildCellVisualsAndDerivedValues();
                OnPropertyChanged("SelectedColumnSystemName");
                OnPropertyChanged("SelectedColumnModelType");
                OnPropertyChanged("SelectedColumnRatedCurrent");
                OnPropertyChanged("SelectedColumnWiringMethod");
                OnPropertyChanged("DetailModelTypeOptions");
                OnPropertyChanged("DetailWiringMethodOptions");
                OnPropertyChanged("ColumnsByKey");
                // Runs after the header notifications because the pasted model type decides which
                // branch capacity options apply to the rows.
                ApplyBranchCapacityOptionsToRows();
                RequestViewRefresh?.Invoke(EpsAutoModelingViewRefreshTarget.Both);
            }
        }

        /// <summary>
        /// Passes whether the selected system has content, together with the confirm delegate; the
        /// table operation service turns these into the yes or no result.
        /// </summary>
        public bool ConfirmPasteToSelectedSystem()
        {
            return _tableOperationService.ConfirmPasteSystem(SelectedSystemHasAnyContent(), RequestConfirm);
        }

        /// <summary>
        /// Returns false and changes nothing when no column is selected or when the service's
        /// DeleteSystem reports failure. On success, the grid is rebuilt, the selected column key
        /// is cleared here and through RequestLeftSelectionClear, and both views are asked to
        /// refresh.
        /// </summary>
        public bool DeleteSelectedSystem(IReadOnlyList<string> visibleColumnKeys)
        {
            if (string.IsNullOrWhiteSpace(_selectionService.SelectedColumnKey))
            {
                return false;
            }
            if (!_tableOperationService.DeleteSystem(_selectionService.SelectedColumnKey!, visibleColumnKeys, _columnsByKey, Rows))
            {
                return false;
            }
            RebuildCellVisualsAndDerivedValues();
            UpdateSelectedColumnKey(null);
            RequestLeftSelectionClear?.Invoke();
            RequestViewRefresh?.Invoke(EpsAutoModelingViewRefreshTarget.Both);
            return true;
        }

        /// <summary>
        /// A system with no content is deleted without asking. Otherwise the prompt receives the
        /// selected column's name, or an empty string if the column cannot be resolved.
        /// </summary>
        public bool ConfirmDeleteSelectedSystem()
        {
            if (!SelectedSystemHasAnyContent())
            {
                return true;
            }
            string selectedSystemName = ((!TryGetSelectedColumn(out EPSAutoModelingColumnModel? selectedColumn) || selectedColumn == null) ? string.Empty : selectedColumn.Name);
            return _tableOperationService.ConfirmDeleteSystem(hasAnyContent: true, selectedSystemName, RequestConfirm);
        }

        /// <summary>
        /// Copies only the selected column's cell of a detail row; footer rows and a blank selected
        /// key are ignored without notice.
        /// </summary>
        public void CopySelectedBranchCell(EPSAutoModelingRowModel row)
        {
            ArgumentNullException.ThrowIfNull(row, "row");
            if (!string.IsNullOrWhiteSpace(_selectionService.SelectedColumnKey) && !row.IsFooterRow)
            {
                _tableOperationService.CopyBranchCell(_selectionService.SelectedColumnKey!, row);
                OnPropertyChanged("HasCopiedBranchCellData");
                OnPropertyChanged("HasCopiedSystemData");
                NotifyCommandStateChanged();
            }
        }

        /// <summary>
        /// Returns false and changes nothing in four cases: nothing is copied, no column is
        /// selected, the target is the footer, or the user declines to overwrite a cell whose
        /// feeder type is already configured. After pasting, only floor-bottom markers and
        /// cumulative lengths are refreshed, not the full rebuild that system paste performs.
        /// </summary>
        public bool PasteToSelectedBranchCell(EPSAutoModelingRowModel row)
        {
            ArgumentNullException.ThrowIfNull(row, "row");
            if (!_tableOperationService.HasCopiedBranchCellData || string.IsNullOrWhiteSpace(_selectionService.SelectedColumnKey) || row.IsFooterRow)
            {
                return false;
            }
            string selectedColumnKey = _selectionService.SelectedColumnKey!;
            if (EPSAutoModelingFeederType.IsConfigured(row.GetDetailValues(selectedColumnKey).FeederType) && !(RequestConfirm?.Invoke("ペースト先のセルにはフィーダが設定されています。上書きしてよろしいですか。", "EPSオートモデリング") ?? true))
            {
                return false;
            }
            _tableOperationService.PasteBranchCell(selectedColumnKey, row, BeforeApplyRowDetailValues, AfterApplyRowDetailValues);
            ApplyFloorBottomMarkers();
            RequestViewRefresh?.Invoke(EpsAutoModelingViewRefreshTarget.Both);
            return true;
        }

        public EPSAutoModelingRowModel? InsertRowRelative(EPSAutoModelingRowModel referenceRow, bool insertAbove)
        {
            ArgumentNullException.ThrowIfNull(referenceRow, "referenceRow");
            // The service receives the same row property handler that BuildRows attaches. A null
            // result means no row was inserted, and the method then returns null without further
            // work.
            EPSAutoModelingRowModel? insertedRow = _tableOperationService.InsertRowRelative(Rows, Columns, referenceRow, insertAbove, OnRowPropertyChanged);
            if (insertedRow == null)
            {
                return null;
            }
            // Floor grouping is recomputed first, because the new row can extend or split a run of
            // rows sharing a floor; the full rebuild then derives visuals for it. If a column is
            // selected, the view is asked to select the new row's cell in that column.
            RefreshFloorGroupDisplayStates();
            OnPropertyChanged("DetailRows");
            RebuildCellVisualsAndDerivedValues();
            ApplyBranchCapacityOptionsToRows();
            RequestViewRefresh?.Invoke(EpsAutoModelingViewRefreshTarget.Both);
            if (!string.IsNullOrWhiteSpace(_selectionService.SelectedColumnKey))
            {
                RequestLeftCellSelection?.Invoke(new EpsAutoModelingLeftCellSelectionRequest(insertedRow, _selectionService.SelectedColumnKey!));
            }
            return insertedRow;
        }

        public bool ConfirmDeleteRow(EPSAutoModelingRowModel targetRow)
        {
            ArgumentNullException.ThrowIfNull(targetRow, "targetRow");
            // Checks every column, not only the visible ones. If none of the row's cells has a
            // configured feeder type, the row can be deleted without asking.
            if (!Columns.Select((EPSAutoModelingColumnModel column) => targetRow.GetDetailValues(column.KeyName).FeederType).Any(EPSAutoModelingFeederType.IsConfigured))
            {
                return true;
            }
            return RequestConfirm?.Invoke("行を削除してよろしいですか。", "EPSオートモデリング") ?? true;
        }

        /// <summary>
        /// Counterpart of InsertRowRelative. On success, floor groups, visuals, markers, lengths
        /// and branch capacity options are recomputed, the view's left-side selection is cleared,
        /// and both views are refreshed.
        /// </summary>
        public bool DeleteRow(EPSAutoModelingRowModel targetRow)
        {
            ArgumentNullException.ThrowIfNull(targetRow, "targetRow");
            if (!_tableOperationService.DeleteRow(Rows, targetRow, OnRowPropertyChanged))
            {
                return false;
            }
            RefreshFloorGroupDisplayStates();
            OnPropertyChanged("DetailRows");
            RebuildCellVisualsAndDerivedValues();
            ApplyBranchCapacityOptionsToRows();
            RequestLeftSelectionClear?.Invoke();
            RequestViewRefresh?.Invoke(EpsAutoModelingViewRefreshTarget.Both);
            return true;
        }

        /// <summary>
        /// Callback that the table operation service runs before writing into a row's cell. It
        /// points the row's selected detail column at that key first. Both arguments are required
        /// despite the key's nullable type.
        /// </summary>
        private void BeforeApplyRowDetailValues(EPSAutoModelingRowModel row, string? columnKey)
        {
            ArgumentNullException.ThrowIfNull(row, "row");
            ArgumentNullException.ThrowIfNull(columnKey, "columnKey");
            row.SetSelectedDetailColumnKey(columnKey);
        }

        /// <summary>
        /// Callback run after a cell is written; the row update service recomputes that cell's
        /// derived values with the full row list available.
        /// </summary>
        private void AfterApplyRowDetailValues(EPSAutoModelingRowModel row, string? columnKey)
        {
            ArgumentNullException.ThrowIfNull(row, "row");
            ArgumentNullException.ThrowIfNull(columnKey, "columnKey");
            _rowUpdateService.ApplyRowDetailValues(row, columnKey, Rows);
        }

        /// <summary>
        /// Creates one detail row per floor row spec and subscribes each to OnRowPropertyChanged.
        /// It then appends a footer row built from Columns without any subscription. Floor grouping
        /// and the full visual rebuild run after the footer exists, so the rebuild can also fill in
        /// footer lengths.
        /// </summary>
        private void BuildRows()
        {
            Rows.Clear();
            foreach (EpsAutoModelingFloorRowSpec rowSpec in _floorService.GetRowSpecs())
            {
                EPSAutoModelingRowModel row = _tableOperationService.CreateDetailRow(rowSpec, Columns);
                row.PropertyChanged += OnRowPropertyChanged;
                Rows.Add(row);
            }
            Rows.Add(_tableOperationService.CreateFooterRow("系統長さ累計", Columns));
            RefreshFloorGroupDisplayStates();
            RebuildCellVisualsAndDerivedValues();
            OnPropertyChanged("DetailRows");
        }

        /// <summary>
        /// Only adjacent rows whose floor labels match ordinally form a group, and only the last
        /// row of each run shows fixed column values. For floors 3F, 3F, 2F, the first row gets
        /// hasNextSameFloor true and hides fixed values, while the second and third rows show them.
        /// </summary>
        private void RefreshFloorGroupDisplayStates()
        {
            List<EPSAutoModelingRowModel> detailRows = new List<EPSAutoModelingRowModel>();
            detailRows.AddRange(Rows.Where((EPSAutoModelingRowModel row) => !row.IsFooterRow));
            for (int rowIndex = 0; rowIndex < detailRows.Count; rowIndex++)
            {
                EPSAutoModelingRowModel row = detailRows[rowIndex];
                bool nextRowSameFloor = rowIndex + 1 < detailRows.Count && string.Equals(row.Floor, detailRows[rowIndex + 1].Floor, StringComparison.Ordinal);
                row.SetFloorGroupDisplayState(hasNextSameFloor: nextRowSameFloor, showFixedColumnValues: !nextRowSameFloor);
            }
        }

        /// <summary>
        /// Row edits are applied to the selected column only. Non-row senders, footer rows and a
        /// blank selected key are ignored. Markers and footer lengths are refreshed only when the
        /// row update service returns true for the changed property.
        /// </summary>
        private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!(sender is EPSAutoModelingRowModel row) || row.IsFooterRow || string.IsNullOrWhiteSpace(_selectionService.SelectedColumnKey))
            {
                return;
            }
            string selectedColumnKey = _selectionService.SelectedColumnKey!;
            if (_rowUpdateService.HandleRowPropertyChanged(row, selectedColumnKey, e.PropertyName, Rows))
            {
                ApplyFloorBottomMarkers();
            }
        }

        /// <summary>
        /// Markers are placed first and lengths computed after, so the footer reflects the current
        /// markers; every caller of this method therefore also refreshes floor-height warnings.
        /// </summary>
        private void ApplyFloorBottomMarkers()
        {
            _supportLayoutService.ApplyFloorBottomMarkers(Rows, Columns);
            UpdateSystemCumulativeLengths();
        }

        /// <summary>
        /// Resets every cell's visuals, then recomputes derived values for each pair of column and
        /// detail row, so the cost grows with columns times rows. Afterwards the selected column
        /// key is reapplied to every row so each row again points at the selected column. Markers
        /// and lengths are refreshed last.
        /// </summary>
        private void RebuildCellVisualsAndDerivedValues()
        {
            ResetAllCells();
            foreach (EPSAutoModelingColumnModel column in Columns)
            {
                foreach (EPSAutoModelingRowModel row in Rows)
                {
                    if (!row.IsFooterRow)
                    {
                        _rowUpdateService.ApplyRowDetailValues(row, column.KeyName, Rows);
                    }
                }
            }
            string selectedColumnKey = _selectionService.SelectedColumnKey!;
            foreach (EPSAutoModelingRowModel row2 in Rows)
            {
                row2.SetSelectedDetailColumnKey(selectedColumnKey);
            }
            ApplyFloorBottomMarkers();
        }

        /// <summary>
        /// Builds a modeling context from the current table and sums the vertical span of each
        /// column's bus-duct placement requests into the footer, in metres. Every footer cell is
        /// first set to a dash, so a column without requests keeps the dash. Floor-height warnings
        /// are refreshed from the same context. Argument, invalid-operation and Revit cancellation
        /// exceptions clear the warnings and set the visible columns to a dash; any other exception
        /// propagates to the caller.
        /// </summary>
        private void UpdateSystemCumulativeLengths()
        {
            EPSAutoModelingRowModel? footerRow = Rows.FirstOrDefault((EPSAutoModelingRowModel row) => row.IsFooterRow);
            if (footerRow == null)
            {
                return;
            }
            ResetFooterLengthsToUnavailable(footerRow);
            // When no visible column has a configured feeder, the warnings are cleared up front;
            // the context built below from all visible columns can still set them again.
            bool hasConfiguredContent = (from column in Columns.Take(Math.Clamp(_selectionService.VisibleSystemCount, 0, Columns.Count))
                                         select column.KeyName).Any(HasConfiguredModelingContent);
            if (!hasConfiguredContent)
            {
                ClearFloorHeightWarnings();
            }
            // Taken before the try block so the catch blocks reset exactly the columns the context
            // was built from.
            List<EPSAutoModelingColumnModel> visibleColumns = BuildVisibleColumnsSnapshot();
            try
            {
                // Includes the footer row; ExecuteModeling likewise passes Rows.ToList() to the
                // context builder.
                List<EPSAutoModelingRowModel> detailRows = Rows.ToList();
                if (visibleColumns.Count == 0)
                {
                    return;
                }
                EpsAutoModelingModelingContext context = _contextBuilder.BuildModelingContext(EpsName, PitchMm, detailRows, visibleColumns);
                UpdateFloorHeightWarnings(context);
                // Requests are grouped by column key ignoring case, and each span is taken as an
                // absolute value. For example, requests from 0 to 3000 mm and from 3000 to 6500 mm
                // in one column sum to 6500 mm, shown as 6.500.
                foreach (KeyValuePair<string, double> lengthByColumn in (from @group in context.BusDuctPlacementRequests.GroupBy((EpsAutoModelingBusDuctPlacementRequest request) => request.ColumnKey, StringComparer.OrdinalIgnoreCase)
                                                                         select new
                                                                         {
                                                                             ColumnKey = @group.Key,
                                                                             TotalLengthMm = @group.Sum((EpsAutoModelingBusDuctPlacementRequest request) => Math.Abs(request.ZTopMm - request.ZBottomMm))
                                                                         }).ToDictionary(item => item.ColumnKey, item => item.TotalLengthMm, StringComparer.OrdinalIgnoreCase))
                {
                    // A column key with no matching footer cell is skipped.
                    if (footerRow!.Cells.TryGetValue(lengthByColumn.Key, out EPSAutoModelingCellModel? cell))
                    {
                        cell!.FooterText = FormatCumulativeLength(lengthByColumn.Value);
                    }
                }
            }
            catch (ArgumentException)
            {
                // Same recovery in all three catch blocks: no warnings remain and the footer shows
                // a dash for every column in the snapshot.
                ClearFloorHeightWarnings();
                SetFooterLengthsUnavailable(footerRow!, visibleColumns);
            }
            catch (InvalidOperationException)
            {
                ClearFloorHeightWarnings();
                SetFooterLengthsUnavailable(footerRow!, visibleColumns);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                ClearFloorHeightWarnings();
                SetFooterLengthsUnavailable(footerRow!, visibleColumns);
            }
        }

        /// <summary>
        /// Sets every footer cell to a dash, whereas SetFooterLengthsUnavailable only touches the
        /// columns it is given.
        /// </summary>
        private static void ResetFooterLengthsToUnavailable(EPSAutoModelingRowModel footerRow)
        {
            foreach (EPSAutoModelingCellModel cell in footerRow.Cells.Values)
            {
                cell.FooterText = "-";
            }
        }

        private static void SetFooterLengthsUnavailable(EPSAutoModelingRowModel footerRow, IReadOnlyList<EPSAutoModelingColumnModel> columns)
        {
            foreach (EPSAutoModelingColumnModel column in columns)
            {
                if (footerRow.Cells.TryGetValue(column.KeyName, out EPSAutoModelingCellModel? cell))
                {
                    cell!.FooterText = "-";
                }
            }
        }

        /// <summary>
        /// Converts millimetres to metres, rounded to three decimals with midpoints away from zero,
        /// and always prints three decimals. For example, 2500 mm becomes 2.500 and 1234.4 mm
        /// becomes 1.234. The current culture's decimal separator is used.
        /// </summary>
        private static string FormatCumulativeLength(double totalLengthMm)
        {
            double totalLengthMeters = Math.Round(totalLengthMm / 1000.0, 3, MidpointRounding.AwayFromZero);
            return $"{totalLengthMeters:0.000}";
        }

        private void ResetAllCells()
        {
            _cellVisualService.ResetAllCells(Rows);
        }

        /// <summary>
        /// Options come from the selected column's model type. An empty option list leaves each
        /// row's existing options in place, and without a selected column nothing changes.
        /// </summary>
        private void ApplyBranchCapacityOptionsToRows()
        {
            if (string.IsNullOrWhiteSpace(_selectionService.SelectedColumnKey))
            {
                return;
            }
            IReadOnlyList<string> options = _optionResolver.GetBranchCapacityOptions(SelectedColumnModelType);
            if (options.Count == 0)
            {
                return;
            }
            foreach (EPSAutoModelingRowModel row in Rows)
            {
                row.SetBranchCapacityOptions(options);
            }
        }

        /// <summary>
        /// After a model type change, this corrects detail rows whose selected-column feeder type
        /// is not in the new option list. Such a row gets the first non-blank option, or an empty
        /// string if there is none, and keeps its other detail values. Blank feeder types are left
        /// alone. Each changed row is pointed at the selected column and its derived values are
        /// recomputed.
        /// </summary>
        private void NormalizeSelectedColumnFeederTypes()
        {
            if (string.IsNullOrWhiteSpace(_selectionService.SelectedColumnKey))
            {
                return;
            }
            string selectedColumnKey = _selectionService.SelectedColumnKey!;
            IReadOnlyList<string> feederTypeOptions = DetailFeederTypeOptions;
            string fallbackFeederType = feederTypeOptions.FirstOrDefault((string option) => !string.IsNullOrWhiteSpace(option)) ?? string.Empty;
            foreach (EPSAutoModelingRowModel row in Rows)
            {
                if (row.IsFooterRow)
                {
                    continue;
                }
                var (feederType, capacity, demandFactor, supportFittings, cableFeedInWireSize) = row.GetDetailValues(selectedColumnKey);
                if (!string.IsNullOrWhiteSpace(feederType) && !feederTypeOptions.Contains(feederType, StringComparer.Ordinal))
                {
                    row.SetDetailValues(selectedColumnKey, fallbackFeederType, capacity, demandFactor, supportFittings, cableFeedInWireSize);
                    row.SetSelectedDetailColumnKey(selectedColumnKey);
                    _rowUpdateService.ApplyRowDetailValues(row, selectedColumnKey, Rows);
                }
            }
        }

        /// <summary>
        /// Runs the validations and stops at the first error, raising a blocking notification and a
        /// show request. It then asks the user to confirm any warnings; declining also reshows the
        /// window. Only after that is the context built and modeling started, with the completion
        /// and cancel callbacks resetting IsModelingQueued. Rows and visible columns are
        /// snapshotted before validation. A failure while building or starting is reported as a
        /// blocking error that includes the exception message.
        /// </summary>
        public bool ExecuteModeling()
        {
            List<EPSAutoModelingRowModel> detailRows = Rows.ToList();
            List<EPSAutoModelingColumnModel> visibleColumns = BuildVisibleColumnsSnapshot();
            if (!TryValidateModeling(out string? validationMessage))
            {
                IsModelingQueued = false;
                ForwardBlockingNotification(new EpsAutoModelingNotification(EpsAutoModelingNotificationLevel.Error, "EPSオートモデリング", validationMessage ?? "モデリング設定に誤りがあります。"));
                RequestShow?.Invoke(this, EventArgs.Empty);
                return false;
            }
            if (TryBuildModelingWarningMessage(out string? warningMessage) && !(RequestConfirm?.Invoke(warningMessage + Environment.NewLine + Environment.NewLine + "このままモデリングを続行しますか？", "EPSオートモデリング警告") ?? true))
            {
                IsModelingQueued = false;
                RequestShow?.Invoke(this, EventArgs.Empty);
                return false;
            }
            try
            {
                EpsAutoModelingModelingContext context = _contextBuilder.BuildModelingContext(EpsName, PitchMm, detailRows, visibleColumns);
                // Set before StartModeling so that a callback running during the call leaves the
                // flag false; the catch resets it if starting throws.
                IsModelingQueued = true;
                _modelingService.StartModeling(context, ForwardNotification, OnModelingCompleted, OnModelingCanceled);
                return true;
            }
            catch (Exception ex)
            {
                IsModelingQueued = false;
                ForwardBlockingNotification(new EpsAutoModelingNotification(EpsAutoModelingNotificationLevel.Error, "EPSオートモデリング", "モデリングの開始に失敗しました。\n" + ex.Message));
                return false;
            }
        }

        /// <summary>
        /// The checks run in a fixed order, and the first non-blank message wins. The order is EPS
        /// name, system headers, end placement, lower cable feed-in placement, cached floor-height
        /// violations, then branch direction. Reordering them changes which error the user sees
        /// first when several apply.
        /// </summary>
        private bool TryValidateModeling(out string? validationMessage)
        {
            validationMessage = ValidateEpsName();
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                return false;
            }
            validationMessage = ValidateConfiguredSystemHeader();
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                return false;
            }
            validationMessage = ValidateSystemEndPlacement();
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                return false;
            }
            validationMessage = ValidateLowerCableFeedInPlacement();
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                return false;
            }
            validationMessage = ValidateFloorHeightRequirements();
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                return false;
            }
            validationMessage = ValidateBranchConnectionDirection();
            return string.IsNullOrWhiteSpace(validationMessage);
        }

        private string? ValidateEpsName()
        {
            if (!string.IsNullOrWhiteSpace(EpsName))
            {
                return null;
            }
            return "EPS名を入力してください。";
        }

        /// <summary>
        /// For each snapshot column, the first and last detail rows with a configured feeder count
        /// as the top and bottom ends; with a single configured row, that row is both ends.
        /// Messages from all columns are deduplicated ordinally and joined with newlines. A false
        /// result means there is nothing to confirm.
        /// </summary>
        private bool TryBuildModelingWarningMessage(out string? warningMessage)
        {
            List<string> warnings = new List<string>();
            List<EPSAutoModelingRowModel> detailRows = new List<EPSAutoModelingRowModel>();
            detailRows.AddRange(Rows.Where((EPSAutoModelingRowModel row) => !row.IsFooterRow));
            foreach (EPSAutoModelingColumnModel column in BuildVisibleColumnsSnapshot())
            {
                List<(EPSAutoModelingRowModel Row, string FeederType)> configuredRows = new List<(EPSAutoModelingRowModel, string)>();
                configuredRows.AddRange((from item in detailRows.Select((EPSAutoModelingRowModel row) => (Row: row, FeederType: row.GetDetailValues(column.KeyName).FeederType))
                                         where EPSAutoModelingFeederType.IsConfigured(item.FeederType)
                                         select item));
                if (configuredRows.Count == 0)
                {
                    continue;
                }
                string topFeeder = configuredRows[0].FeederType;
                string bottomFeeder = configuredRows[configuredRows.Count - 1].FeederType;
                string columnDisplayName = ResolveColumnDisplayName(column);
                // Fires when the top end carries the upper end label and the bottom end the lower
                // end label; the next two checks can add further lines for the same column.
                if (string.Equals(topFeeder, "エンド(上端)", StringComparison.Ordinal) && string.Equals(bottomFeeder, "エンド(下端)", StringComparison.Ordinal))
                {
                    warnings.Add("系統「" + columnDisplayName + "」は上下端がどちらも DED です。");
                }
                if (EPSAutoModelingFeederType.IsUpperCableFeedIn(topFeeder) && EPSAutoModelingFeederType.IsLowerCableFeedIn(bottomFeeder))
                {
                    warnings.Add("系統「" + columnDisplayName + "」は上下端がどちらもケーブルフィードインです。");
                }
                // A plain feeder label or any branch type at either end produces one line for the
                // column, even when both ends match.
                if (string.Equals(topFeeder, "フィーダ", StringComparison.Ordinal) || string.Equals(bottomFeeder, "フィーダ", StringComparison.Ordinal) || EPSAutoModelingFeederType.IsBranch(topFeeder) || EPSAutoModelingFeederType.IsBranch(bottomFeeder))
                {
                    warnings.Add("系統「" + columnDisplayName + "」は上下端のどちらかがフィーダ、または分岐になっています。");
                }
            }
            if (warnings.Count == 0)
            {
                warningMessage = null;
                return false;
            }
            warningMessage = string.Join(Environment.NewLine, warnings.Distinct(StringComparer.Ordinal));
            return true;
        }

        /// <summary>
        /// Only columns with at least one configured feeder are checked. The first such column that
        /// lacks a name, model type, rated current or wiring method returns a message listing every
        /// missing field. Names are trimmed before both the blank check and the duplicate check.
        /// </summary>
        private string? ValidateConfiguredSystemHeader()
        {
            List<EPSAutoModelingColumnModel> visibleColumns = BuildVisibleColumnsSnapshot();
            List<string> assignedSystemNames = new List<string>();
            foreach (EPSAutoModelingColumnModel column in visibleColumns)
            {
                if (!Rows.Where((EPSAutoModelingRowModel row) => !row.IsFooterRow).Select((EPSAutoModelingRowModel row) => row.GetDetailValues(column.KeyName).FeederType).Any(EPSAutoModelingFeederType.IsConfigured))
                {
                    continue;
                }
                List<string> missingFields = new List<string>();
                string systemName = column.Name?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(systemName))
                {
                    missingFields.Add("系統名");
                }
                if (string.IsNullOrWhiteSpace(column.BusductType))
                {
                    missingFields.Add("型式");
                }
                if (string.IsNullOrWhiteSpace(column.RatedCurrent))
                {
                    missingFields.Add("定格電流");
                }
                if (string.IsNullOrWhiteSpace(column.WiringPattern))
                {
                    missingFields.Add("配電方式");
                }
                if (missingFields.Count > 0)
                {
                    return $"系統「{ResolveColumnDisplayName(column)}」はフィーダが設定されていますが、{string.Join("、", missingFields)} が未設定です。";
                }
                assignedSystemNames.Add(systemName);
            }
            // Duplicates are found ordinally among the trimmed names of configured columns, so
            // names differing only in case are distinct. Only the first duplicated name is
            // reported; for names A, B, A, the message names A.
            string? duplicatedSystemName = assignedSystemNames.GroupBy((string name) => name, StringComparer.Ordinal).Where((System.Linq.IGrouping<string, string> group) => group.Count() >= 2).Select((System.Linq.IGrouping<string, string> group) => group.Key).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(duplicatedSystemName))
            {
                return "フィーダが設定されている系統に、同名の系統名「" + duplicatedSystemName + "」が複数あります。系統名は一意にしてください。";
            }
            return null;
        }

        /// <summary>
        /// For each snapshot column, at most one upper-end and one lower-end feeder is allowed, and
        /// the configured rows must be contiguous from the first configured row to the last. An
        /// upper-end feeder must sit on the first configured row and a lower-end feeder on the
        /// last. A feeder type accepted by both end checks counts toward both lists.
        /// </summary>
        private string? ValidateSystemEndPlacement()
        {
            List<EPSAutoModelingRowModel> detailRows = new List<EPSAutoModelingRowModel>();
            detailRows.AddRange(Rows.Where((EPSAutoModelingRowModel row) => !row.IsFooterRow));
            foreach (EPSAutoModelingColumnModel column in BuildVisibleColumnsSnapshot())
            {
                List<(EPSAutoModelingRowModel Row, string FeederType)> upperEndRows = new List<(EPSAutoModelingRowModel, string)>();
                List<(EPSAutoModelingRowModel Row, string FeederType)> lowerEndRows = new List<(EPSAutoModelingRowModel, string)>();
                List<(EPSAutoModelingRowModel Row, string FeederType)> values = new List<(EPSAutoModelingRowModel, string)>();
                values.AddRange((from item in detailRows.Select((EPSAutoModelingRowModel row) => (Row: row, FeederType: row.GetDetailValues(column.KeyName).FeederType))
                                 where EPSAutoModelingFeederType.IsConfigured(item.FeederType)
                                 select item));
                if (values.Count == 0)
                {
                    continue;
                }
                foreach ((EPSAutoModelingRowModel Row, string FeederType) item in values)
                {
                    if (EPSAutoModelingFeederType.IsUpperEndType(item.FeederType))
                    {
                        upperEndRows.Add(item);
                    }
                    if (EPSAutoModelingFeederType.IsLowerEndType(item.FeederType))
                    {
                        lowerEndRows.Add(item);
                    }
                }
                string columnDisplayName = ResolveColumnDisplayName(column);
                if (upperEndRows.Count >= 2)
                {
                    return "系統「" + columnDisplayName + "」に上端用のフィーダが複数設定されています。上端用は1つだけにしてください。";
                }
                if (lowerEndRows.Count >= 2)
                {
                    return "系統「" + columnDisplayName + "」に下端用のフィーダが複数設定されています。下端用は1つだけにしてください。";
                }
                // IndexOf compares row references. Both rows come from detailRows, so the
                // indices are found; the >= 0 check only guards the loop.
                int upperConfiguredIndex = detailRows.IndexOf(values[0].Row);
                int lowerConfiguredIndex = detailRows.IndexOf(values[values.Count - 1].Row);
                if (upperConfiguredIndex >= 0 && lowerConfiguredIndex >= 0)
                {
                    // With configured rows at indices 2 and 6 and index 4 unset, the loop stops at
                    // index 4 and names that row's floor; the two bounding rows are configured by
                    // construction, so the loop skips them.
                    for (int rowIndex = upperConfiguredIndex + 1; rowIndex < lowerConfiguredIndex; rowIndex++)
                    {
                        if (!EPSAutoModelingFeederType.IsConfigured(detailRows[rowIndex].GetDetailValues(column.KeyName).FeederType))
                        {
                            return $"系統「{columnDisplayName}」は、設定済み区間の途中に未設定のフロアがあります。フロア {detailRows[rowIndex].Floor} のフィーダを設定してください。";
                        }
                    }
                }
                // Compared by row position: an upper-end feeder at index 3 fails when the first
                // configured row is at index 2.
                if (upperEndRows.Count == 1 && detailRows.IndexOf(upperEndRows[0].Row) != upperConfiguredIndex)
                {
                    return $"系統「{columnDisplayName}」の上端用フィーダ「{upperEndRows[0].FeederType}」が最上側の設定位置にありません。";
                }
                if (lowerEndRows.Count == 1 && detailRows.IndexOf(lowerEndRows[0].Row) != lowerConfiguredIndex)
                {
                    return $"系統「{columnDisplayName}」の下端用フィーダ「{lowerEndRows[0].FeederType}」が最下側の設定位置にありません。";
                }
            }
            return null;
        }

        /// <summary>
        /// Works on two levels. A column holding both forward and reverse branches fails at the
        /// first row where both have been seen. Failing that, all columns together must not mix
        /// them. For example, forward branches only in column A and reverse only in column B pass
        /// the per-column check but fail the global one.
        /// </summary>
        private string? ValidateBranchConnectionDirection()
        {
            List<EPSAutoModelingRowModel> detailRows = new List<EPSAutoModelingRowModel>();
            detailRows.AddRange(Rows.Where((EPSAutoModelingRowModel row) => !row.IsFooterRow));
            List<EPSAutoModelingColumnModel> visibleColumns = BuildVisibleColumnsSnapshot();
            bool hasConfiguredForward = false;
            bool hasConfiguredReverse = false;
            foreach (EPSAutoModelingColumnModel column in visibleColumns)
            {
                bool hasForwardBranch = false;
                bool hasReverseBranch = false;
                foreach (EPSAutoModelingRowModel row in detailRows)
                {
                    string feederType = row.GetDetailValues(column.KeyName).FeederType;
                    if (string.Equals(feederType, "分岐(正接続)", StringComparison.Ordinal))
                    {
                        hasForwardBranch = true;
                        hasConfiguredForward = true;
                    }
                    else if (string.Equals(feederType, "分岐(逆接続)", StringComparison.Ordinal))
                    {
                        hasReverseBranch = true;
                        hasConfiguredReverse = true;
                    }
                    if (hasForwardBranch && hasReverseBranch)
                    {
                        string columnDisplayName = ResolveColumnDisplayName(column);
                        return "系統「" + columnDisplayName + "」に正接続分岐と逆接続分岐が混在しています。どちらか一方に統一してください。";
                    }
                }
            }
            if (hasConfiguredForward && hasConfiguredReverse)
            {
                return "全系統を通して正接続分岐と逆接続分岐が混在しています。どちらか一方に統一してください。";
            }
            return null;
        }

        /// <summary>
        /// Rows are grouped by floor label with ordinal comparison, so rows sharing a label are
        /// grouped even when not adjacent, unlike RefreshFloorGroupDisplayStates. A floor in one
        /// column that holds both a lower cable feed-in and a branch, in any of its rows, fails.
        /// </summary>
        private string? ValidateLowerCableFeedInPlacement()
        {
            List<EPSAutoModelingRowModel> detailRows = new List<EPSAutoModelingRowModel>();
            detailRows.AddRange(Rows.Where((EPSAutoModelingRowModel row) => !row.IsFooterRow));
            foreach (EPSAutoModelingColumnModel column in BuildVisibleColumnsSnapshot())
            {
                foreach (System.Linq.IGrouping<string, EPSAutoModelingRowModel> floorGroup in detailRows.GroupBy((EPSAutoModelingRowModel row) => row.Floor, StringComparer.Ordinal))
                {
                    bool hasLowerCableFeedIn = false;
                    bool hasBranch = false;
                    foreach (EPSAutoModelingRowModel row in floorGroup)
                    {
                        string feederType = row.GetDetailValues(column.KeyName).FeederType;
                        if (EPSAutoModelingFeederType.IsLowerCableFeedIn(feederType))
                        {
                            hasLowerCableFeedIn = true;
                        }
                        if (EPSAutoModelingFeederType.IsBranch(feederType))
                        {
                            hasBranch = true;
                        }
                        if (hasLowerCableFeedIn && hasBranch)
                        {
                            string columnDisplayName = ResolveColumnDisplayName(column);
                            return $"系統「{columnDisplayName}」のフロア {floorGroup.Key} で、下端ケーブルフィードインと分岐が同時に設定されています。どちらか一方にしてください。";
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the violations cached by the last cumulative-length update. A single violation
        /// yields one sentence; several yield a header line followed by one bulleted line each.
        /// </summary>
        private string? ValidateFloorHeightRequirements()
        {
            if (_floorHeightViolations.Count == 0)
            {
                return null;
            }
            List<string> violationTargets = new List<string>();
            violationTargets.AddRange(_floorHeightViolations.Select((EpsAutoModelingFloorHeightViolation violation) => $"フロア「{violation.FloorLabel}」の系統「{ResolveColumnDisplayName(violation.ColumnKey)}」"));
            if (violationTargets.Count == 1)
            {
                return violationTargets[0] + "について階高を上回る高さが必要になっています。";
            }
            return "以下について階高を上回る高さが必要になっています。" + Environment.NewLine + string.Join(Environment.NewLine, violationTargets.Select((string target) => "・" + target));
        }

        /// <summary>
        /// Falls back to the key when the name is null or whitespace, so messages still identify
        /// the column.
        /// </summary>
        private static string ResolveColumnDisplayName(EPSAutoModelingColumnModel column)
        {
            if (!string.IsNullOrWhiteSpace(column.Name))
            {
                return column.Name;
            }
            return column.KeyName;
        }

        /// <summary>
        /// Keys missing from the lookup are shown as they are.
        /// </summary>
        private string ResolveColumnDisplayName(string columnKey)
        {
            if (!_columnsByKey.TryGetValue(columnKey, out EPSAutoModelingColumnModel? column))
            {
                return columnKey;
            }
            return ResolveColumnDisplayName(column);
        }

        private void UpdateFloorHeightWarnings(EpsAutoModelingModelingContext context)
        {
            _floorHeightViolations = _floorHeightValidationService.FindViolations(context);
            // Caches the violations for modeling validation, then flags each detail row whose
            // trimmed floor label matches a trimmed violation label, ignoring case; the footer and
            // rows on other floors are set to false.
            HashSet<string> floorLabelsWithViolations = new HashSet<string>(_floorHeightViolations.Select((EpsAutoModelingFloorHeightViolation violation) => violation.FloorLabel.Trim()), StringComparer.OrdinalIgnoreCase);
            foreach (EPSAutoModelingRowModel row in Rows)
            {
                row.HasFloorHeightWarning = !row.IsFooterRow && !string.IsNullOrWhiteSpace(row.Floor) && floorLabelsWithViolations.Contains(row.Floor.Trim());
            }
        }

        private void ClearFloorHeightWarnings()
        {
            _floorHeightViolations = Array.Empty<EpsAutoModelingFloorHeightViolation>();
            foreach (EPSAutoModelingRowModel row in Rows)
            {
                row.HasFloorHeightWarning = false;
            }
        }

        /// <summary>
        /// Completion requests that the window close, while cancellation requests that it be shown
        /// again; both reset the queued flag first.
        /// </summary>
        private void OnModelingCompleted()
        {
            IsModelingQueued = false;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        private void OnModelingCanceled()
        {
            IsModelingQueued = false;
            RequestShow?.Invoke(this, EventArgs.Empty);
        }

        private void ForwardNotification(EpsAutoModelingNotification notification)
        {
            RequestNotification?.Invoke(notification);
        }

        private void ForwardBlockingNotification(EpsAutoModelingNotification notification)
        {
            RequestBlockingNotification?.Invoke(notification);
        }

        /// <summary>
        /// Takes the first VisibleSystemCount columns, clamped to between zero and Columns.Count,
        /// and keeps only those with a configured feeder in some detail row. If none qualifies, all
        /// visible columns are returned. With four visible columns where the first and third are
        /// configured, the result is those two; with none configured it is all four; and a count of
        /// zero gives an empty list.
        /// </summary>
        private List<EPSAutoModelingColumnModel> BuildVisibleColumnsSnapshot()
        {
            int visibleCount = Math.Clamp(_selectionService.VisibleSystemCount, 0, Columns.Count);
            List<EPSAutoModelingColumnModel> visibleColumns = new List<EPSAutoModelingColumnModel>();
            visibleColumns.AddRange(Columns.Take(visibleCount));
            List<EPSAutoModelingColumnModel> configuredColumns = new List<EPSAutoModelingColumnModel>();
            configuredColumns.AddRange(visibleColumns.Where((EPSAutoModelingColumnModel column) => HasConfiguredModelingContent(column.KeyName)));
            if (configuredColumns.Count <= 0)
            {
                return visibleColumns;
            }
            return configuredColumns;
        }

        /// <summary>
        /// A blank key counts as having no content; otherwise the scan ends at the first detail row
        /// with a configured feeder type in that column.
        /// </summary>
        private bool HasConfiguredModelingContent(string columnKey)
        {
            if (string.IsNullOrWhiteSpace(columnKey))
            {
                return false;
            }
            foreach (EPSAutoModelingRowModel row in Rows)
            {
                if (!row.IsFooterRow && EPSAutoModelingFeederType.IsConfigured(row.GetDetailValues(columnKey).FeederType))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the modeling service is released; repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _modelingService.Dispose();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Public; CallerMemberName supplies the calling member's name when no name is passed.
        /// </summary>
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Re-announces all eight command flags at once rather than tracking which of them actually
        /// changed.
        /// </summary>
        private void NotifyCommandStateChanged()
        {
            OnPropertyChanged("CanAddSystem");
            OnPropertyChanged("CanCopySystem");
            OnPropertyChanged("CanPasteSystem");
            OnPropertyChanged("CanDeleteSystem");
            OnPropertyChanged("CanCopyBranch");
            OnPropertyChanged("CanPasteBranch");
            OnPropertyChanged("CanAddRow");
            OnPropertyChanged("CanDeleteRow");
        }

        /// <summary>
        /// Nothing is editable without a selected column. The four named detail columns defer to
        /// the row's matching editable flag, and any other key, including null, is editable.
        /// </summary>
        public bool CanBeginDetailEdit(EPSAutoModelingRowModel row, string? columnKey)
        {
            ArgumentNullException.ThrowIfNull(row, "row");
            if (string.IsNullOrWhiteSpace(_selectionService.SelectedColumnKey))
            {
                return false;
            }
            return columnKey switch
            {
                "DetailBranchCapacity" => row.IsBranchCapacityEditable,
                "DetailDemandFactor" => row.IsDemandFactorEditable,
                "DetailCableFeedInWireSize" => row.IsCableFeedInWireSizeEditable,
                "DetailPowerFactor" => row.IsPowerFactorEditable,
                _ => true,
            };
        }

        public string NormalizeEpsName(string? inputText)
        {
            return _optionResolver.NormalizeEpsName(inputText);
        }

        public string NormalizeSystemName(string? inputText)
        {
            return _optionResolver.NormalizeSystemName(inputText);
        }

        /// <summary>
        /// Passes the current PitchMm to the resolver along with the input text.
        /// </summary>
        public string NormalizePitchText(string? inputText)
        {
            return _optionResolver.NormalizePitchText(inputText, PitchMm);
        }

        /// <summary>
        /// Demand and power factor text is normalized by the row update service, which also
        /// receives the previous text.
        /// </summary>
        public string NormalizeDemandFactorText(string? inputText, string? previousText)
        {
            return _rowUpdateService.NormalizeDemandFactorText(inputText, previousText);
        }

        public string NormalizePowerFactorText(string? inputText, string? previousText)
        {
            return _rowUpdateService.NormalizePowerFactorText(inputText, previousText);
        }
    }
}
