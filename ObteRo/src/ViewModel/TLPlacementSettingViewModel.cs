/*
 * A WPF view model that loads model specs from a repository when it is constructed and then fills
 * the dependent choices in a chain. Choosing a spec resets the outdoor flag, the rated voltage
 * options and the wiring methods. Choosing a wiring method refills the materials, and choosing a
 * material refills the current ratings. Each refill clears the lists further down the chain and
 * selects the first option, so setting SelectedSpec alone fills the whole chain. Only Execute
 * checks the inputs: it shows an error message box for the first problem it finds and returns
 * false.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ObteRo.Domain.Circuit;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.ViewModel;

/// <summary>
/// TL設置処理入力設定画面の最小ViewModel。
/// 画面表示項目と確定入力値をMVVMのプロパティとして保持する。
/// </summary>
public class TLPlacementSettingViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Starting value for Width, Height and Depth, in millimetres as the property docs state.
    /// </summary>
    private const int DefaultSizeMm = 500;

    private readonly ICircuitLayoutSpecRepository _specRepository;
    private readonly ICircuitLayoutRatedVoltageRepository _ratedVoltageRepository;
    /// <summary>
    /// Backing fields for the selections. Each is changed only through its property setter, which
    /// raises PropertyChanged and may refill the options further down the chain.
    /// </summary>
    private CircuitLayoutSpecValueObject? _selectedSpec;
    private RatedVoltageValueObject? _selectedRatedVoltage;
    private WiringSystemValueObject? _selectedWiringMethod;
    private MaterialValueObject? _selectedMaterial;
    private RatedCurrentValueObject? _selectedCurrentRating;
    private bool _isOutdoor;

    /// <summary>
    /// Filled once by LoadCircuitLayoutSpec during construction; SetModel searches this list.
    /// </summary>
    public ObservableCollection<CircuitLayoutSpecValueObject> Specs { get; } =
        new ObservableCollection<CircuitLayoutSpecValueObject>();

    public ObservableCollection<RatedVoltageValueObject> RatedVoltages { get; } =
        new ObservableCollection<RatedVoltageValueObject>();

    public ObservableCollection<WiringSystemValueObject> WiringMethods { get; } =
        new ObservableCollection<WiringSystemValueObject>();

    public ObservableCollection<MaterialValueObject> MaterialOptions { get; } =
        new ObservableCollection<MaterialValueObject>();

    public ObservableCollection<RatedCurrentValueObject> CurrentRatings { get; } =
        new ObservableCollection<RatedCurrentValueObject>();

    public TLPlacementSettingViewModel(
        ICircuitLayoutSpecRepository specRepository,
        ICircuitLayoutRatedVoltageRepository ratedVoltageRepository)
    {
        ArgumentNullException.ThrowIfNull(specRepository);
        ArgumentNullException.ThrowIfNull(ratedVoltageRepository);

        _specRepository = specRepository;
        _ratedVoltageRepository = ratedVoltageRepository;

        // Must run after both repositories are assigned, because selecting the first spec calls
        // the rated voltage repository.
        LoadCircuitLayoutSpec();
    }

    public CircuitLayoutSpecValueObject? SelectedSpec
    {
        get => _selectedSpec;
        set
        {
            // An unchanged selection returns here, so selecting the same spec again does not clear
            // the voltage, wiring, material and current choices.
            if (_selectedSpec == value)
            {
                return;
            }

            // The field is assigned before the updates below because they read SelectedSpec rather
            // than the value argument.
            _selectedSpec = value;
            OnPropertyChanged(nameof(SelectedSpec));
            UpdateOutdoorParameterAvailability();
            UpdateRatedVoltageOptionsForSpec(value);
            UpdateOptionsForSpec(value);
        }
    }

    public RatedVoltageValueObject? SelectedRatedVoltage
    {
        get => _selectedRatedVoltage;
        set
        {
            if (_selectedRatedVoltage == value)
            {
                return;
            }

            _selectedRatedVoltage = value;
            OnPropertyChanged(nameof(SelectedRatedVoltage));
        }
    }

    /// <summary>
    /// Computed with no backing field, so UpdateRatedVoltageOptionsForSpec raises its change
    /// notification by hand.
    /// </summary>
    public bool IsRatedVoltageParameterEnabled =>
        SelectedSpec is not null &&
        CircuitLayoutRatedVoltageSelectionDomainService.CanEdit(SelectedSpec.ModelType);

    public WiringSystemValueObject? SelectedWiringMethod
    {
        get => _selectedWiringMethod;
        set
        {
            if (_selectedWiringMethod == value)
            {
                return;
            }

            _selectedWiringMethod = value;
            OnPropertyChanged(nameof(SelectedWiringMethod));
            // Refills the materials and selects the first one, which in turn refills and selects
            // the current ratings.
            UpdateMaterialsForWiring(value);
        }
    }

    public MaterialValueObject? SelectedMaterial
    {
        get => _selectedMaterial;
        set
        {
            if (_selectedMaterial == value)
            {
                return;
            }

            _selectedMaterial = value;
            OnPropertyChanged(nameof(SelectedMaterial));
            UpdateCurrentsForMaterial(value);
        }
    }

    public RatedCurrentValueObject? SelectedCurrentRating
    {
        get => _selectedCurrentRating;
        set
        {
            if (_selectedCurrentRating == value)
            {
                return;
            }

            _selectedCurrentRating = value;
            OnPropertyChanged(nameof(SelectedCurrentRating));
        }
    }

    public bool IsOutdoor
    {
        get => _isOutdoor;
        set
        {
            if (_isOutdoor == value)
            {
                return;
            }

            _isOutdoor = value;
            OnPropertyChanged(nameof(IsOutdoor));
        }
    }

    /// <summary>
    /// Computed; UpdateOptionsForSpec raises its change notification.
    /// </summary>
    public bool IsWiringMethodEnabled =>
        SelectedSpec is not null &&
        WiringMethodEditabilityDomainService.CanEdit(SelectedSpec.ModelType);

    /// <summary>
    /// Computed; UpdateOutdoorParameterAvailability raises its change notification.
    /// </summary>
    public bool IsOutdoorParameterEnabled =>
        SelectedSpec is not null &&
        OutdoorParameterEditabilityDomainService.CanEdit(SelectedSpec.ModelType);

    private int _width = DefaultSizeMm;
    private int _height = DefaultSizeMm;
    private int _depth = DefaultSizeMm;

    /// <summary>幅（mm）。1以上の整数。</summary>
    public int Width
    {
        get => _width;
        set
        {
            // The setter accepts any int, including zero and negative values; only Execute rejects
            // those.
            if (_width == value) return;
            _width = value;
            OnPropertyChanged(nameof(Width));
        }
    }

    /// <summary>高さ（mm）。1以上の整数。</summary>
    public int Height
    {
        get => _height;
        set
        {
            if (_height == value) return;
            _height = value;
            OnPropertyChanged(nameof(Height));
        }
    }

    /// <summary>奥行き（mm）。1以上の整数。</summary>
    public int Depth
    {
        get => _depth;
        set
        {
            if (_depth == value) return;
            _depth = value;
            OnPropertyChanged(nameof(Depth));
        }
    }

    /// <summary>
    /// 選択座の型式を候補から検索し、該当するものを選択状態にする。
    /// </summary>
    public void SetModel(ComponentModel model)
    {
        // If no spec has this model type, the current selection is left as it is.
        var match = Specs.FirstOrDefault(spec => spec.ModelType == model);
        if (match is not null)
        {
            SelectedSpec = match;
        }
    }

    /// <summary>
    /// 入力値を検証し、問題がなければtrueを返す。
    /// </summary>
    public bool Execute()
    {
        // The checks run in this order and stop at the first failure, so only one message is shown
        // per call.
        if (SelectedSpec is null)
        {
            MessageBox.Show("型式を選択してください。", "型式未選択",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        if (SelectedRatedVoltage is null)
        {
            MessageBox.Show("定格電圧を選択してください。", "定格電圧未選択",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        if (SelectedWiringMethod is null || SelectedMaterial is null ||
            SelectedCurrentRating is null)
        {
            MessageBox.Show("配線方式、材質、定格電流を選択してください。", "条件未選択",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // For example, Width 0 with Height and Depth at 500 fails here, even when every selection
        // has been made.
        if (Width <= 0 || Height <= 0 || Depth <= 0)
        {
            MessageBox.Show("幅・高さ・奥行きには1以上の整数を入力してください。", "入力値不正",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        return true;
    }

    private void LoadCircuitLayoutSpec()
    {
        Specs.Clear();

        // If the repository returns nothing, SelectedSpec stays null, every option list stays
        // empty, the enabled flags stay false and Execute fails at the first check.
        foreach (var spec in _specRepository.GetAllSpecs())
        {
            Specs.Add(spec);
        }

        if (Specs.Count > 0)
        {
            // Selecting the first spec starts the chain, so after construction each list holds the
            // options for this spec with its first entry selected.
            SelectedSpec = Specs[0];
        }
    }

    private void UpdateOptionsForSpec(CircuitLayoutSpecValueObject? spec)
    {
        // Setting null runs UpdateMaterialsForWiring(null), which clears the lists further down.
        // The explicit clears below cover the case where the wiring method was already null,
        // because then the setter returns early.
        SelectedWiringMethod = null;
        WiringMethods.Clear();
        MaterialOptions.Clear();
        CurrentRatings.Clear();
        // Raised before the null check, so the enabled state is refreshed even when the spec is
        // cleared.
        OnPropertyChanged(nameof(IsWiringMethodEnabled));

        if (spec is null)
        {
            return;
        }

        // The keys of the spec's wiring systems become the wiring choices, and the first key
        // becomes the default.
        foreach (var wiringMethod in spec.WiringSystems.Keys)
        {
            WiringMethods.Add(wiringMethod);
        }

        if (WiringMethods.Count > 0)
        {
            SelectedWiringMethod = WiringMethods[0];
        }
    }

    private void UpdateOutdoorParameterAvailability()
    {
        // With no spec the flag is forced to false. Otherwise the domain service decides, from the
        // current flag and the model type, what value the flag keeps.
        IsOutdoor = SelectedSpec is not null &&
                    OutdoorParameterEditabilityDomainService.NormalizeOutdoorFlag(
                        IsOutdoor,
                        SelectedSpec.ModelType);
        OnPropertyChanged(nameof(IsOutdoorParameterEnabled));
    }

    private void UpdateRatedVoltageOptionsForSpec(CircuitLayoutSpecValueObject? spec)
    {
        SelectedRatedVoltage = null;
        RatedVoltages.Clear();

        if (spec is null)
        {
            OnPropertyChanged(nameof(IsRatedVoltageParameterEnabled));
            return;
        }

        // For a model whose voltage cannot be edited, the list holds one fixed voltage, which is
        // selected. IsRatedVoltageParameterEnabled then reads false through the same CanEdit
        // check.
        if (!CircuitLayoutRatedVoltageSelectionDomainService.CanEdit(spec.ModelType))
        {
            RatedVoltages.Add(CircuitLayoutRatedVoltageSelectionDomainService.GetFixedRatedVoltage());
            SelectedRatedVoltage = RatedVoltages[0];
            OnPropertyChanged(nameof(IsRatedVoltageParameterEnabled));
            return;
        }

        // If the repository returns no voltages, SelectedRatedVoltage stays null and Execute fails
        // at its rated voltage check.
        foreach (var ratedVoltage in _ratedVoltageRepository.GetAvailableRatedVoltages(spec.ModelType))
        {
            RatedVoltages.Add(ratedVoltage);
        }

        if (RatedVoltages.Count > 0)
        {
            SelectedRatedVoltage = RatedVoltages[0];
        }

        OnPropertyChanged(nameof(IsRatedVoltageParameterEnabled));
    }

    private void UpdateMaterialsForWiring(WiringSystemValueObject? wiringMethod)
    {
        // Same clearing pattern as UpdateOptionsForSpec. Setting null refills the current ratings
        // through UpdateCurrentsForMaterial(null), and the clears below cover a material that was
        // already null.
        SelectedMaterial = null;
        MaterialOptions.Clear();
        CurrentRatings.Clear();

        // Needs a selected spec, because the materials are looked up from that spec for the given
        // wiring method.
        if (wiringMethod is null || SelectedSpec is null)
        {
            return;
        }

        foreach (var material in SelectedSpec.GetMaterialsForWiringSystem(wiringMethod))
        {
            MaterialOptions.Add(material);
        }

        if (MaterialOptions.Count > 0)
        {
            SelectedMaterial = MaterialOptions[0];
        }
    }

    private void UpdateCurrentsForMaterial(MaterialValueObject? material)
    {
        SelectedCurrentRating = null;
        CurrentRatings.Clear();

        // The current ratings depend on the whole chain of spec, wiring method and material, so
        // all three must be set.
        if (material is null || SelectedWiringMethod is null || SelectedSpec is null)
        {
            return;
        }

        foreach (var currentRating in SelectedSpec.GetRatedCurrentsForMaterial(SelectedWiringMethod, material))
        {
            CurrentRatings.Add(currentRating);
        }

        if (CurrentRatings.Count > 0)
        {
            SelectedCurrentRating = CurrentRatings[0];
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only the properties with backing fields and the computed enabled flags are raised through
    /// this helper.
    /// </summary>
    private void OnPropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
