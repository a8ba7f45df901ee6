/*
 * Backs a dialog that picks circuit-layout parameters as a cascade: spec, then rated voltage and
 * wiring method, then material, then rated current. Each selection setter, on a change, clears the
 * options that depend on it and selects their first entry, and that assignment drives the next
 * level. One assignment of SelectedSpec therefore refills the whole chain. The constructor loads
 * every spec and selects the first, so the dialog opens filled whenever data exists. The enabled
 * flags follow the selected spec's ModelType through the domain services, and Execute checks that
 * the required choices are set.
 */
using ObteRo.Models;
using ObteRo.Application.Circuit;
using ObteRo.Domain.Circuit;
using ObteRo.Domain.StructuralComponent;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ObteRo.ViewModel
{
    public class ParameterSettingViewModel : INotifyPropertyChanged
    {
        private readonly CircuitLayoutApplicationService _service;
        private readonly ICircuitLayoutSpecRepository _specRepository;
        private readonly ICircuitLayoutRatedVoltageRepository _ratedVoltageRepository;

        private CircuitLayoutSpecValueObject? _selectedSpec;
        public List<string> ErrorMessage { get; set; }
        public event Action? CircuitChanged;

        public event PropertyChangedEventHandler? PropertyChanged;

        // 型式オプション
        public System.Collections.ObjectModel.ObservableCollection<CircuitLayoutSpecValueObject> Specs { get; } = new();
        // 定格電圧オプション
        public System.Collections.ObjectModel.ObservableCollection<RatedVoltageValueObject> RatedVoltages { get; } = new();

        // 配線方式オプション
        public System.Collections.ObjectModel.ObservableCollection<WiringSystemValueObject> WiringMethods { get; } = new();
        // 材質オプション
        public System.Collections.ObjectModel.ObservableCollection<MaterialValueObject> MaterialOptions { get; } = new();
        // 定格電流オプション
        public System.Collections.ObjectModel.ObservableCollection<RatedCurrentValueObject> CurrentRatings { get; } = new();

        /// <summary>
        /// Loading runs during construction, so PropertyChanged handlers added later miss the first
        /// cascade; bindings only read the resulting values.
        /// </summary>
        public ParameterSettingViewModel(
            ICircuitLayoutSpecRepository specRepository,
            ICircuitLayoutRatedVoltageRepository ratedVoltageRepository)
        {
            ArgumentNullException.ThrowIfNull(specRepository);
            ArgumentNullException.ThrowIfNull(ratedVoltageRepository);

            _specRepository = specRepository;
            _ratedVoltageRepository = ratedVoltageRepository;
            LoadCircuitLayoutSpec();
        }

        public CircuitLayoutSpecValueObject? SelectedSpec
        {
            get => _selectedSpec;
            set
            {
                // Assigning the value already held does not re-run the cascade. Otherwise the
                // outdoor flag is normalized first, then the voltages and then the wiring options.
                if (_selectedSpec != value)
                {
                    _selectedSpec = value;
                    OnPropertyChanged(nameof(SelectedSpec));
                    UpdateOutdoorParameterAvailability();
                    UpdateRatedVoltageOptionsForSpec(value);
                    UpdateOptionsForSpec(value);
                }
            }
        }

        private RatedVoltageValueObject? _selectedRatedVoltage;
        public RatedVoltageValueObject? SelectedRatedVoltage
        {
            get => _selectedRatedVoltage;
            set
            {
                if (_selectedRatedVoltage != value)
                {
                    _selectedRatedVoltage = value;
                    OnPropertyChanged(nameof(SelectedRatedVoltage));
                }
            }
        }

        /// <summary>
        /// Computed, so UpdateRatedVoltageOptionsForSpec raises its notification on each of its
        /// paths.
        /// </summary>
        public bool IsRatedVoltageParameterEnabled =>
            SelectedSpec is not null && CircuitLayoutRatedVoltageSelectionDomainService.CanEdit(SelectedSpec.ModelType);

        private WiringSystemValueObject? _selectedWiringMethod;
        public WiringSystemValueObject? SelectedWiringMethod
        {
            get => _selectedWiringMethod;
            set
            {
                if (_selectedWiringMethod != value)
                {
                    _selectedWiringMethod = value;
                    OnPropertyChanged(nameof(SelectedWiringMethod));
                    // Selecting a wiring method rebuilds the materials, which in turn rebuilds the
                    // current ratings.
                    UpdateMaterialsForWiring(value);
                }
            }
        }

        private MaterialValueObject? _selectedMaterial;
        public MaterialValueObject? SelectedMaterial
        {
            get => _selectedMaterial;
            set
            {
                if (_selectedMaterial != value)
                {
                    _selectedMaterial = value;
                    OnPropertyChanged(nameof(SelectedMaterial));
                    // Rebuilds the current ratings for the current spec, wiring method and this
                    // material.
                    UpdateCurrentsForMaterial(value);
                }
            }
        }

        private RatedCurrentValueObject? _selectedCurrentRating;
        public RatedCurrentValueObject? SelectedCurrentRating
        {
            get => _selectedCurrentRating;
            set
            {
                if (_selectedCurrentRating != value)
                {
                    _selectedCurrentRating = value;
                    OnPropertyChanged(nameof(SelectedCurrentRating));
                }
            }
        }

        /// <summary>
        /// Set by the user but normalized each time the spec changes; with no spec it becomes
        /// false.
        /// </summary>
        private bool _isOutdoor;
        public bool IsOutdoor
        {
            get => _isOutdoor;
            set
            {
                if (_isOutdoor != value)
                {
                    _isOutdoor = value;
                    OnPropertyChanged(nameof(IsOutdoor));
                }
            }
        }

        /// <summary>
        /// Notified from UpdateOptionsForSpec; the outdoor flag below is notified from
        /// UpdateOutdoorParameterAvailability.
        /// </summary>
        public bool IsWiringMethodEnabled =>
            SelectedSpec is not null && WiringMethodEditabilityDomainService.CanEdit(SelectedSpec.ModelType);

        public bool IsOutdoorParameterEnabled =>
            SelectedSpec is not null && OutdoorParameterEditabilityDomainService.CanEdit(SelectedSpec.ModelType);

        /// <summary>
        /// モデル指定での初期選択
        /// </summary>
        public void SetModel(ComponentModel model)
        {
            // Takes the first spec whose ModelType matches. With no match the current selection is
            // kept.
            var spec = Specs.FirstOrDefault(spec => spec.ModelType == model);
            if (spec != null)
            {
                SelectedSpec = spec;
            }
        }

        /// <summary>
        /// ダイアログ結果として自身の状態を返す（Application/Infra に渡す前の最終検証）
        /// </summary>
        public bool Execute()
        {
            // Checks run in order, and only the first missing group is reported. IsOutdoor is a
            // bool and is not checked.
            if (SelectedSpec is null)
            {
                MessageBox.Show("型式を選択してください。", "型式未選択", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (SelectedRatedVoltage is null)
            {
                MessageBox.Show("定格電圧を選択してください。", "定格電圧未選択", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (SelectedWiringMethod is null || SelectedMaterial is null || SelectedCurrentRating is null)
            {
                MessageBox.Show("配線方式、材質、定格電流を選択してください。", "条件未選択", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true; // OK
        }

        private void LoadCircuitLayoutSpec()
        {
            // An empty repository leaves SelectedSpec null and every option list empty.
            Specs.Clear();
            foreach (var spec in _specRepository.GetAllSpecs())
            {
                Specs.Add(spec);
            }
            if (Specs.Count > 0)
            {
                SelectedSpec = Specs[0];
            }
        }

        private void UpdateOptionsForSpec(CircuitLayoutSpecValueObject? spec)
        {
            // Setting this to null first runs UpdateMaterialsForWiring(null), which already clears
            // the materials and currents; the clears below also empty the wiring list.
            SelectedWiringMethod = null;
            WiringMethods.Clear();
            MaterialOptions.Clear();
            CurrentRatings.Clear();
            OnPropertyChanged(nameof(IsWiringMethodEnabled));

            if (spec is null)
            {
                return;
            }

            // Options come from the keys of spec.WiringSystems in that dictionary's enumeration
            // order. Selecting the first key cascades into materials and currents.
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
            // With no spec the flag is forced to false. Otherwise NormalizeOutdoorFlag decides
            // from the current flag and the model type.
            IsOutdoor = SelectedSpec is not null && OutdoorParameterEditabilityDomainService.NormalizeOutdoorFlag(IsOutdoor, SelectedSpec.ModelType);
            OnPropertyChanged(nameof(IsOutdoorParameterEnabled));
        }

        private void UpdateRatedVoltageOptionsForSpec(CircuitLayoutSpecValueObject? spec)
        {
            // Three outcomes: no spec leaves the list empty; a non-editable model gets only the
            // fixed voltage, already selected; an editable model gets the repository list with its
            // first entry selected, or nothing if the list is empty.
            SelectedRatedVoltage = null;
            RatedVoltages.Clear();

            if (spec is null)
            {
                OnPropertyChanged(nameof(IsRatedVoltageParameterEnabled));
                return;
            }

            if (!CircuitLayoutRatedVoltageSelectionDomainService.CanEdit(spec.ModelType))
            {
                RatedVoltages.Add(CircuitLayoutRatedVoltageSelectionDomainService.GetFixedRatedVoltage());
                SelectedRatedVoltage = RatedVoltages[0];
                OnPropertyChanged(nameof(IsRatedVoltageParameterEnabled));
                return;
            }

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
            // Clearing the material first empties the current ratings through its setter. A null
            // wiring method or spec leaves both lists empty.
            SelectedMaterial = null;
            MaterialOptions.Clear();
            CurrentRatings.Clear();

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

            // All three selections are needed to look up current ratings; if any is missing, the
            // list stays empty.
            if (material is null || SelectedWiringMethod is null || SelectedSpec is null)
            {
                return;
            }

            foreach (var current in SelectedSpec.GetRatedCurrentsForMaterial(SelectedWiringMethod, material))
            {
                CurrentRatings.Add(current);
            }

            if (CurrentRatings.Count > 0)
            {
                SelectedCurrentRating = CurrentRatings[0];
            }
        }

        /// <summary>
        /// Takes explicit names, so computed flags can be notified from the update methods.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
