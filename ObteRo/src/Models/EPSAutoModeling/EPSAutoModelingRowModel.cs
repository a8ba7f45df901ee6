/*
 * Holds one row of the EPS auto-modeling grid. Each row carries a floor's fixed values and five
 * per-column detail values: feeder type, branch capacity, demand factor, power factor and cable
 * feed-in wire size. Each detail value is kept in its own dictionary keyed by column key. The
 * Detail* properties read and write only the entry for the column chosen through
 * SetSelectedDetailColumnKey, so selection must come before edits made through them. SetInitial*
 * methods seed entries without notification, SetDetailValues writes a whole column and notifies
 * only for the selected one, and GetDetailValues reads any column. Changing the feeder type
 * through its property also clears the dependent values that the new type does not enable.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// Raises PropertyChanged both for a changed property and for the derived ones (Display*,
/// Is*Editable, DetailBranchCapacityOptions) that read it, because derived getters hold no state of
/// their own.
/// </summary>
public sealed class EPSAutoModelingRowModel : INotifyPropertyChanged
{
    /// <summary>
    /// Stored and returned for a column whose feeder type is blank or missing. The other four unset
    /// values are empty strings, so missing and cleared entries of those stores read as empty.
    /// </summary>
    private const string UnsetFeederType = "未設定";
    private const string UnsetBranchCapacity = "";
    private const string UnsetDemandFactor = "";
    private const string UnsetPowerFactor = "";
    private const string UnsetCableFeedInWireSize = "";
    /// <summary>
    /// All five stores compare keys case-insensitively, so "A1" and "a1" reach the same entry. The
    /// selected key, by contrast, is checked with ordinal case-sensitive comparisons in
    /// SetSelectedDetailColumnKey and SetDetailValues.
    /// </summary>
    private readonly Dictionary<string, string> _detailFeederTypesByColumnKey =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _detailBranchCapacitiesByColumnKey =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _detailDemandFactorsByColumnKey =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _detailPowerFactorsByColumnKey =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _detailCableFeedInWireSizesByColumnKey =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Column whose entries the Detail* properties expose; empty, whitespace or null means no
    /// selection, and then getters return empty and setters do nothing.
    /// </summary>
    private string _selectedColumnKey = string.Empty;
    /// <summary>
    /// Filled by SetBranchCapacityOptions with blank entries already removed; starts as an empty
    /// list.
    /// </summary>
    private IReadOnlyList<string> _branchCapacityOptionsForBranch = [];
    private bool _hasFloorHeightWarning;

    public string Floor { get; init; } = string.Empty;

    /// <summary>
    /// NaN marks a value that was not supplied, and the Display* counterparts also return NaN to
    /// show nothing.
    /// </summary>
    public double FloorHeightMm { get; init; } = double.NaN;

    public double SlMm { get; init; } = double.NaN;

    public double SlabThicknessMm { get; init; } = double.NaN;

    /// <summary>
    /// Changed only through SetFloorGroupDisplayState; false makes every Display* property return
    /// empty or NaN.
    /// </summary>
    public bool ShowFixedColumnValues { get; private set; } = true;

    public bool IsFooterRow { get; init; }

    public bool IsAtrium { get; init; }

    /// <summary>
    /// Raises PropertyChanged only when the stored flag actually changes.
    /// </summary>
    public bool HasFloorHeightWarning
    {
        get => _hasFloorHeightWarning;
        set
        {
            if (_hasFloorHeightWarning == value)
            {
                return;
            }

            _hasFloorHeightWarning = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Set together with ShowFixedColumnValues in SetFloorGroupDisplayState.
    /// </summary>
    public bool HasNextSameFloor { get; private set; }

    /// <summary>
    /// Example: Floor "3F" with ShowFixedColumnValues false gives an empty DisplayFloor and NaN for
    /// the three Display* measurements.
    /// </summary>
    public string DisplayFloor => ShowFixedColumnValues ? Floor : string.Empty;

    public double DisplayFloorHeightMm => ShowFixedColumnValues ? FloorHeightMm : double.NaN;

    public double DisplaySlMm => ShowFixedColumnValues ? SlMm : double.NaN;

    public double DisplaySlabThicknessMm => ShowFixedColumnValues ? SlabThicknessMm : double.NaN;

    public string DetailFeederType
    {
        get
        {
            // No selection gives empty; a selected column with no stored entry gives
            // UnsetFeederType.
            return string.IsNullOrWhiteSpace(_selectedColumnKey)
                ? string.Empty
                : _detailFeederTypesByColumnKey.TryGetValue(_selectedColumnKey, out var feederType)
                    ? feederType
                    : UnsetFeederType;
        }
        set
        {
            if (string.IsNullOrWhiteSpace(_selectedColumnKey))
            {
                return;
            }

            // Null, empty or whitespace input is stored as UnsetFeederType, so this path never
            // stores a blank feeder type.
            var normalizedValue = string.IsNullOrWhiteSpace(value)
                ? UnsetFeederType
                : value;
            // An ordinally equal value returns before any notification or clearing takes place.
            if (_detailFeederTypesByColumnKey.TryGetValue(_selectedColumnKey, out var currentValue) &&
                string.Equals(currentValue, normalizedValue, StringComparison.Ordinal))
            {
                return;
            }

            _detailFeederTypesByColumnKey[_selectedColumnKey] = normalizedValue;
            OnPropertyChanged();
            // Editability and the options list are computed from DetailFeederType, so each real
            // change re-announces them.
            OnPropertyChanged(nameof(IsBranchCapacityEditable));
            OnPropertyChanged(nameof(IsDemandFactorEditable));
            OnPropertyChanged(nameof(IsPowerFactorEditable));
            OnPropertyChanged(nameof(IsCableFeedInWireSizeEditable));
            OnPropertyChanged(nameof(DetailBranchCapacityOptions));
            // When the new type is one for which EPSAutoModelingFeederType.IsBranch returns false,
            // branch capacity and demand factor for this column are reset to empty, so no stale
            // value stays behind a field that is no longer editable.
            if (!IsBranchFeederType(normalizedValue))
            {
                ClearDetailValue(_detailBranchCapacitiesByColumnKey, nameof(DetailBranchCapacity), UnsetBranchCapacity);
                ClearDetailValue(_detailDemandFactorsByColumnKey, nameof(DetailDemandFactor), UnsetDemandFactor);
            }

            // Likewise, when IsCableFeedIn returns false for the new type, power factor and cable
            // feed-in wire size for this column are reset to empty.
            if (!IsCableFeedInFeederType(normalizedValue))
            {
                ClearDetailValue(_detailPowerFactorsByColumnKey, nameof(DetailPowerFactor), UnsetPowerFactor);
                ClearDetailValue(
                    _detailCableFeedInWireSizesByColumnKey,
                    nameof(DetailCableFeedInWireSize),
                    UnsetCableFeedInWireSize);
            }
        }
    }

    /// <summary>
    /// Uses the default case-sensitive string comparer, unlike the case-insensitive detail stores.
    /// </summary>
    public IDictionary<string, EPSAutoModelingCellModel> Cells { get; } =
        new Dictionary<string, EPSAutoModelingCellModel>();

    /// <summary>
    /// These four are plain auto-properties, so assigning them raises no PropertyChanged.
    /// </summary>
    public string DetailSystemName { get; set; } = string.Empty;

    public string DetailModelType { get; set; } = string.Empty;

    public string DetailRatedCurrent { get; set; } = string.Empty;

    public string DetailWiringMethod { get; set; } = string.Empty;

    public string DetailBranchCapacity
    {
        get
        {
            return string.IsNullOrWhiteSpace(_selectedColumnKey)
                ? string.Empty
                : _detailBranchCapacitiesByColumnKey.TryGetValue(_selectedColumnKey, out var branchCapacity)
                    ? branchCapacity
                    : UnsetBranchCapacity;
        }
        set
        {
            if (string.IsNullOrWhiteSpace(_selectedColumnKey))
            {
                return;
            }

            // Only null is turned into empty; whitespace is stored as given, unlike the feeder
            // type, which maps blanks to UnsetFeederType.
            var normalizedValue = value ?? string.Empty;
            if (_detailBranchCapacitiesByColumnKey.TryGetValue(_selectedColumnKey, out var currentValue) &&
                string.Equals(currentValue, normalizedValue, StringComparison.Ordinal))
            {
                return;
            }

            _detailBranchCapacitiesByColumnKey[_selectedColumnKey] = normalizedValue;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Same selected-column read, no-op-on-equal and null-to-empty rules as DetailBranchCapacity,
    /// applied to the demand factor store.
    /// </summary>
    public string DetailDemandFactor
    {
        get
        {
            return string.IsNullOrWhiteSpace(_selectedColumnKey)
                ? string.Empty
                : _detailDemandFactorsByColumnKey.TryGetValue(_selectedColumnKey, out var demandFactor)
                    ? demandFactor
                    : UnsetDemandFactor;
        }
        set
        {
            if (string.IsNullOrWhiteSpace(_selectedColumnKey))
            {
                return;
            }

            var normalizedValue = value ?? string.Empty;
            if (_detailDemandFactorsByColumnKey.TryGetValue(_selectedColumnKey, out var currentValue) &&
                string.Equals(currentValue, normalizedValue, StringComparison.Ordinal))
            {
                return;
            }

            _detailDemandFactorsByColumnKey[_selectedColumnKey] = normalizedValue;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Same selected-column pattern as DetailBranchCapacity, applied to the power factor store.
    /// </summary>
    public string DetailPowerFactor
    {
        get
        {
            return string.IsNullOrWhiteSpace(_selectedColumnKey)
                ? string.Empty
                : _detailPowerFactorsByColumnKey.TryGetValue(_selectedColumnKey, out var powerFactor)
                    ? powerFactor
                    : UnsetPowerFactor;
        }
        set
        {
            if (string.IsNullOrWhiteSpace(_selectedColumnKey))
            {
                return;
            }

            var normalizedValue = value ?? string.Empty;
            if (_detailPowerFactorsByColumnKey.TryGetValue(_selectedColumnKey, out var currentValue) &&
                string.Equals(currentValue, normalizedValue, StringComparison.Ordinal))
            {
                return;
            }

            _detailPowerFactorsByColumnKey[_selectedColumnKey] = normalizedValue;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Same selected-column pattern as DetailBranchCapacity, applied to the cable feed-in wire size
    /// store.
    /// </summary>
    public string DetailCableFeedInWireSize
    {
        get
        {
            return string.IsNullOrWhiteSpace(_selectedColumnKey)
                ? string.Empty
                : _detailCableFeedInWireSizesByColumnKey.TryGetValue(_selectedColumnKey, out var cableFeedInWireSize)
                    ? cableFeedInWireSize
                    : UnsetCableFeedInWireSize;
        }
        set
        {
            if (string.IsNullOrWhiteSpace(_selectedColumnKey))
            {
                return;
            }

            var normalizedValue = value ?? string.Empty;
            if (_detailCableFeedInWireSizesByColumnKey.TryGetValue(_selectedColumnKey, out var currentValue) &&
                string.Equals(currentValue, normalizedValue, StringComparison.Ordinal))
            {
                return;
            }

            _detailCableFeedInWireSizesByColumnKey[_selectedColumnKey] = normalizedValue;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// These four flags follow the selected column's feeder type. With no selection,
    /// DetailFeederType is empty, so each flag is whatever IsBranch or IsCableFeedIn returns for an
    /// empty string.
    /// </summary>
    public bool IsBranchCapacityEditable => IsBranchFeederType(DetailFeederType);

    public bool IsDemandFactorEditable => IsBranchFeederType(DetailFeederType);

    public bool IsPowerFactorEditable => IsCableFeedInFeederType(DetailFeederType);

    public bool IsCableFeedInWireSizeEditable => IsCableFeedInFeederType(DetailFeederType);

    /// <summary>
    /// When branch capacity is not editable, an empty entry is put in front, giving the empty value
    /// stored by ClearDetailValue a matching item. Example: options ["100", "200"] become ["",
    /// "100", "200"]; when editable they stay ["100", "200"].
    /// </summary>
    public IReadOnlyList<string> DetailBranchCapacityOptions => IsBranchCapacityEditable
        ? _branchCapacityOptionsForBranch
        : [string.Empty, .. _branchCapacityOptionsForBranch];

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns early when both flags already match. Otherwise it sets both flags and announces
    /// every Display* property, because each of them reads ShowFixedColumnValues.
    /// </summary>
    public void SetFloorGroupDisplayState(bool hasNextSameFloor, bool showFixedColumnValues)
    {
        if (HasNextSameFloor == hasNextSameFloor &&
            ShowFixedColumnValues == showFixedColumnValues)
        {
            return;
        }

        HasNextSameFloor = hasNextSameFloor;
        ShowFixedColumnValues = showFixedColumnValues;
        OnPropertyChanged(nameof(HasNextSameFloor));
        OnPropertyChanged(nameof(ShowFixedColumnValues));
        OnPropertyChanged(nameof(DisplayFloor));
        OnPropertyChanged(nameof(DisplayFloorHeightMm));
        OnPropertyChanged(nameof(DisplaySlMm));
        OnPropertyChanged(nameof(DisplaySlabThicknessMm));
    }

    public void SetBranchCapacityOptions(IReadOnlyList<string> branchCapacityOptions)
    {
        // Blank options are dropped, and the spread builds a new list, so later changes to the
        // caller's list are not seen here. Example: ["", "100", " ", "200"] becomes ["100",
        // "200"].
        _branchCapacityOptionsForBranch = branchCapacityOptions.Count == 0
            ? []
            : [.. branchCapacityOptions.Where(option => !string.IsNullOrWhiteSpace(option))];
        OnPropertyChanged(nameof(DetailBranchCapacityOptions));
    }

    /// <summary>
    /// Compares ordinally, so a case-only change counts as a new selection even though the stores
    /// treat both keys as one. A null key is stored and acts as no selection.
    /// </summary>
    public void SetSelectedDetailColumnKey(string columnKey)
    {
        if (string.Equals(_selectedColumnKey, columnKey, StringComparison.Ordinal))
        {
            return;
        }

        _selectedColumnKey = columnKey;
        // Every detail value and derived flag reads the selected key, so all ten are announced.
        OnPropertyChanged(nameof(DetailFeederType));
        OnPropertyChanged(nameof(DetailBranchCapacity));
        OnPropertyChanged(nameof(DetailDemandFactor));
        OnPropertyChanged(nameof(DetailPowerFactor));
        OnPropertyChanged(nameof(DetailCableFeedInWireSize));
        OnPropertyChanged(nameof(IsBranchCapacityEditable));
        OnPropertyChanged(nameof(IsDemandFactorEditable));
        OnPropertyChanged(nameof(IsPowerFactorEditable));
        OnPropertyChanged(nameof(IsCableFeedInWireSizeEditable));
        OnPropertyChanged(nameof(DetailBranchCapacityOptions));
    }

    /// <summary>
    /// Seeds an entry without raising PropertyChanged and overwrites any existing one; a blank key
    /// is ignored and a blank type becomes UnsetFeederType. The following SetInitial* methods do
    /// the same for their own stores but map only null to empty.
    /// </summary>
    public void SetInitialDetailFeederType(string columnKey, string feederType = UnsetFeederType)
    {
        if (string.IsNullOrWhiteSpace(columnKey))
        {
            return;
        }

        _detailFeederTypesByColumnKey[columnKey] = string.IsNullOrWhiteSpace(feederType)
            ? UnsetFeederType
            : feederType;
    }

    public void SetInitialDetailBranchCapacity(string columnKey, string branchCapacity = UnsetBranchCapacity)
    {
        if (string.IsNullOrWhiteSpace(columnKey))
        {
            return;
        }

        _detailBranchCapacitiesByColumnKey[columnKey] = branchCapacity ?? string.Empty;
    }

    public void SetInitialDetailDemandFactor(string columnKey, string demandFactor = UnsetDemandFactor)
    {
        if (string.IsNullOrWhiteSpace(columnKey))
        {
            return;
        }

        _detailDemandFactorsByColumnKey[columnKey] = demandFactor ?? string.Empty;
    }

    public void SetInitialDetailPowerFactor(string columnKey, string powerFactor = UnsetPowerFactor)
    {
        if (string.IsNullOrWhiteSpace(columnKey))
        {
            return;
        }

        _detailPowerFactorsByColumnKey[columnKey] = powerFactor ?? string.Empty;
    }

    public void SetInitialDetailCableFeedInWireSize(
        string columnKey,
        string cableFeedInWireSize = UnsetCableFeedInWireSize)
    {
        if (string.IsNullOrWhiteSpace(columnKey))
        {
            return;
        }

        _detailCableFeedInWireSizesByColumnKey[columnKey] = cableFeedInWireSize ?? string.Empty;
    }

    /// <summary>
    /// Writes all five values for any column, not just the selected one. Unlike the
    /// DetailFeederType setter, it clears nothing; each value is stored as normalized.
    /// </summary>
    public void SetDetailValues(
        string columnKey,
        string feederType,
        string branchCapacity,
        string demandFactor,
        string powerFactor,
        string cableFeedInWireSize)
    {
        if (string.IsNullOrWhiteSpace(columnKey))
        {
            return;
        }

        var normalizedFeederType = string.IsNullOrWhiteSpace(feederType)
            ? UnsetFeederType
            : feederType;
        var normalizedBranchCapacity = branchCapacity ?? string.Empty;
        var normalizedDemandFactor = demandFactor ?? string.Empty;
        var normalizedPowerFactor = powerFactor ?? string.Empty;
        var normalizedCableFeedInWireSize = cableFeedInWireSize ?? string.Empty;
        // Missing entries count as their unset defaults, so writing defaults into an unseeded
        // column is seen as no change. Example: no stored entries, feederType " " and four empty
        // strings all equal the defaults, so the method returns without writing.
        var currentFeederType = _detailFeederTypesByColumnKey.TryGetValue(columnKey, out var existingFeederType)
            ? existingFeederType
            : UnsetFeederType;
        var currentBranchCapacity = _detailBranchCapacitiesByColumnKey.TryGetValue(columnKey, out var existingBranchCapacity)
            ? existingBranchCapacity
            : UnsetBranchCapacity;
        var currentDemandFactor = _detailDemandFactorsByColumnKey.TryGetValue(columnKey, out var existingDemandFactor)
            ? existingDemandFactor
            : UnsetDemandFactor;
        var currentPowerFactor = _detailPowerFactorsByColumnKey.TryGetValue(columnKey, out var existingPowerFactor)
            ? existingPowerFactor
            : UnsetPowerFactor;
        var currentCableFeedInWireSize = _detailCableFeedInWireSizesByColumnKey.TryGetValue(
                columnKey,
                out var existingCableFeedInWireSize)
            ? existingCableFeedInWireSize
            : UnsetCableFeedInWireSize;
        var feederTypeChanged = !string.Equals(currentFeederType, normalizedFeederType, StringComparison.Ordinal);
        var branchCapacityChanged = !string.Equals(currentBranchCapacity, normalizedBranchCapacity, StringComparison.Ordinal);
        var demandFactorChanged = !string.Equals(currentDemandFactor, normalizedDemandFactor, StringComparison.Ordinal);
        var powerFactorChanged = !string.Equals(currentPowerFactor, normalizedPowerFactor, StringComparison.Ordinal);
        var cableFeedInWireSizeChanged = !string.Equals(
            currentCableFeedInWireSize,
            normalizedCableFeedInWireSize,
            StringComparison.Ordinal);

        if (!feederTypeChanged &&
            !branchCapacityChanged &&
            !demandFactorChanged &&
            !powerFactorChanged &&
            !cableFeedInWireSizeChanged)
        {
            return;
        }

        // Once any field differs, all five are written, which also creates entries for a column
        // that had none.
        _detailFeederTypesByColumnKey[columnKey] = normalizedFeederType;
        _detailBranchCapacitiesByColumnKey[columnKey] = normalizedBranchCapacity;
        _detailDemandFactorsByColumnKey[columnKey] = normalizedDemandFactor;
        _detailPowerFactorsByColumnKey[columnKey] = normalizedPowerFactor;
        _detailCableFeedInWireSizesByColumnKey[columnKey] = normalizedCableFeedInWireSize;
        // Notifies only when this column is selected, because the Detail* getters show only that
        // column, and then only for fields that differ. The ordinal check means a key differing
        // from the selection only in case updates the shared entry without notifying.
        if (string.Equals(_selectedColumnKey, columnKey, StringComparison.Ordinal))
        {
            if (feederTypeChanged)
            {
                OnPropertyChanged(nameof(DetailFeederType));
                OnPropertyChanged(nameof(IsBranchCapacityEditable));
                OnPropertyChanged(nameof(IsDemandFactorEditable));
                OnPropertyChanged(nameof(IsPowerFactorEditable));
                OnPropertyChanged(nameof(IsCableFeedInWireSizeEditable));
                OnPropertyChanged(nameof(DetailBranchCapacityOptions));
            }

            if (branchCapacityChanged)
            {
                OnPropertyChanged(nameof(DetailBranchCapacity));
            }

            if (demandFactorChanged)
            {
                OnPropertyChanged(nameof(DetailDemandFactor));
            }

            if (powerFactorChanged)
            {
                OnPropertyChanged(nameof(DetailPowerFactor));
            }

            if (cableFeedInWireSizeChanged)
            {
                OnPropertyChanged(nameof(DetailCableFeedInWireSize));
            }
        }
    }

    /// <summary>
    /// Reads any column regardless of selection. A blank key or missing entries yield
    /// UnsetFeederType and empty strings, the same defaults the getters use.
    /// </summary>
    public (
        string FeederType,
        string BranchCapacity,
        string DemandFactor,
        string PowerFactor,
        string CableFeedInWireSize) GetDetailValues(string columnKey)
    {
        if (string.IsNullOrWhiteSpace(columnKey))
        {
            return (UnsetFeederType, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        var feederType = _detailFeederTypesByColumnKey.TryGetValue(columnKey, out var storedFeederType)
            ? storedFeederType
            : UnsetFeederType;
        var branchCapacity = _detailBranchCapacitiesByColumnKey.TryGetValue(
            columnKey,
            out var storedBranchCapacity)
            ? storedBranchCapacity
            : string.Empty;
        var demandFactor = _detailDemandFactorsByColumnKey.TryGetValue(
            columnKey,
            out var storedDemandFactor)
            ? storedDemandFactor
            : string.Empty;
        var powerFactor = _detailPowerFactorsByColumnKey.TryGetValue(
            columnKey,
            out var storedPowerFactor)
            ? storedPowerFactor
            : string.Empty;
        var cableFeedInWireSize = _detailCableFeedInWireSizesByColumnKey.TryGetValue(
            columnKey,
            out var storedCableFeedInWireSize)
            ? storedCableFeedInWireSize
            : string.Empty;

        return (feederType, branchCapacity, demandFactor, powerFactor, cableFeedInWireSize);
    }

    /// <summary>
    /// Always writes emptyValue for the selected column, creating an entry if none existed. It
    /// notifies only when a non-empty value was there before, since otherwise the getter's result
    /// does not change.
    /// </summary>
    private void ClearDetailValue(
        Dictionary<string, string> valuesByColumnKey,
        string propertyName,
        string emptyValue)
    {
        if (string.IsNullOrWhiteSpace(_selectedColumnKey))
        {
            return;
        }

        var hasValue = valuesByColumnKey.TryGetValue(_selectedColumnKey, out var currentValue) &&
            !string.IsNullOrEmpty(currentValue);
        valuesByColumnKey[_selectedColumnKey] = emptyValue;
        if (hasValue)
        {
            OnPropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name when none is passed, as in the
    /// setters' bare OnPropertyChanged() calls.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Both helpers leave the decision of which feeder types enable which detail fields to
    /// EPSAutoModelingFeederType.
    /// </summary>
    private bool IsBranchFeederType(string feederType)
    {
        return EPSAutoModelingFeederType.IsBranch(feederType);
    }

    private bool IsCableFeedInFeederType(string feederType)
    {
        return EPSAutoModelingFeederType.IsCableFeedIn(feederType);
    }
}

/// <summary>
/// Column key and row are nullable, so a context can describe having no selection.
/// </summary>
public sealed record EpsAutoModelingSelectionContext(
    string? SelectedColumnKey,
    EPSAutoModelingRowModel? SelectedRow,
    int VisibleSystemCount);
