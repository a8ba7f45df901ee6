/*
 * View model for a busduct route layout form. It lists the document's named electrical systems as
 * circuits and offers model types, wiring methods, materials and current ratings read from two
 * embedded JSON resources, preselecting the first entry of each. Execute maps the selected display
 * string back to its ElectricalSystem, normalizes the outdoor flag for the model type and passes
 * everything to LayoutRoute.Execute. Changing the model type normalizes IsOutdoor again and
 * notifies IsOutdoorParameterEnabled. The constructor loads circuits first, then model types,
 * whose selection triggers that normalization, then component options.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Models.Routing;
using ObteRo.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace ObteRo.ViewModel;

internal class BusductRouteLayoutViewModel : INotifyPropertyChanged
{
  public string SelectedCircuit
  {
    get => _selectedCircuit;
    set
    {
      if (_selectedCircuit != value)
      {
        _selectedCircuit = value;
        OnPropertyChanged(nameof(SelectedCircuit));
        // During construction no handler can be attached yet, so the initial selection raises
        // nothing here.
        CircuitChanged?.Invoke();
      }
    }
  }

  public event Action? CircuitChanged;

  public ObservableCollection<string> Circuits { get; set; } = [];
  private string _selectedCircuit = string.Empty;
  /// <summary>
  /// Filled in step with Circuits, but Execute finds a system by rebuilding its display string, not
  /// by index.
  /// </summary>
  private readonly List<ElectricalSystem> _electricalSystems = [];

  public ObservableCollection<string> ModelTypes { get; set; } = [];

  private string _selectedModelType = string.Empty;

  public string SelectedModelType
  {
    get => _selectedModelType;
    set
    {
      if (_selectedModelType != value)
      {
        _selectedModelType = value;
        OnPropertyChanged(nameof(SelectedModelType));
        // Keeps IsOutdoor and the enabled state in line with the new model type.
        UpdateOutdoorParameterAvailability();
      }
    }
  }

  public ObservableCollection<string> WiringMethods { get; set; } = [];
  private string _selectedWiringMethod = string.Empty;

  public string SelectedWiringMethod
  {
    get => _selectedWiringMethod;
    set
    {
      if (_selectedWiringMethod != value)
      {
        _selectedWiringMethod = value;
        OnPropertyChanged(nameof(SelectedWiringMethod));
      }
    }
  }

  public ObservableCollection<string> MaterialOptions { get; set; } = [];
  private string _selectedMaterial = string.Empty;

  public string SelectedMaterial
  {
    get => _selectedMaterial;
    set
    {
      if (_selectedMaterial != value)
      {
        _selectedMaterial = value;
        OnPropertyChanged(nameof(SelectedMaterial));
      }
    }
  }

  public ObservableCollection<string> CurrentRatings { get; set; } = [];
  private string _selectedCurrentRating = string.Empty;

  public string SelectedCurrentRating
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
  /// Computed with no backing field; its change is raised by hand in
  /// UpdateOutdoorParameterAvailability.
  /// </summary>
  public bool IsOutdoorParameterEnabled =>
    OutdoorParameterEditabilityDomainService.CanEdit(SelectedModelType);

  private LayoutRoute? _layoutRoute;

  public BusductRouteLayoutViewModel()
  {
    LoadCircuitSystems();
    LoadBusductSpecJsonData();
    LoadComponentSpecJsonData();
    _layoutRoute = new LayoutRoute();
  }

  public bool Execute()
  {
    if (string.IsNullOrWhiteSpace(SelectedCircuit))
    {
      TaskDialog.Show("回路未選択", "回路を選択してください。");
      return false;
    }

    // The display string has the form "Name [Id]", so the Id keeps systems with equal names apart;
    // a selection that no system produces gives null.
    var electricalSystem = _electricalSystems.FirstOrDefault(s => $"{s.Name} [{s.Id}]" == SelectedCircuit);
    if (electricalSystem == null)
    {
      TaskDialog.Show("回路不明", "選択された回路が見つかりません。");
      return false;
    }

    // Normalized again so the flag passed matches the current model type even if IsOutdoor was set
    // after the last model-type change.
    var normalizedIsOutdoor = OutdoorParameterEditabilityDomainService.NormalizeOutdoorFlag(
      IsOutdoor,
      SelectedModelType);

    return _layoutRoute!.Execute(
      electricalSystem,
      SelectedModelType,
      SelectedWiringMethod,
      SelectedMaterial,
      SelectedCurrentRating,
      normalizedIsOutdoor);
  }

  private void LoadBusductSpecJsonData()
  {
    try
    {
      // 埋め込みリソースから読み込み
      var assembly = Assembly.GetExecutingAssembly();
      var resourceName = "ObteRo.Data.Settings.busductSpec.json";

      using (var stream = assembly.GetManifestResourceStream(resourceName))
      using (var jsonReader = new StreamReader(stream!))
      {
        var json = jsonReader.ReadToEnd();
        // Model types are the top-level property names of the JSON object, in document order;
        // their values are not read here.
        var root = JsonDocument.Parse(json).RootElement;

        ModelTypes.Clear();
        foreach (var prop in root.EnumerateObject())
          ModelTypes.Add(prop.Name);

        if (ModelTypes.Count > 0)
          SelectedModelType = ModelTypes[0];
      }
    }
    catch (Exception ex)
    {
      // A missing resource or invalid JSON ends up here, and the wrapped exception propagates out
      // of the constructor.
      throw new InvalidOperationException("busductSpec.json の読み込みエラー（リソース埋め込み）: " + ex.Message, ex);
    }
  }

  //Electrical Systemの名称が回路名(回路番号)と定義されているという前提で取得している
  private void LoadCircuitSystems()
  {
    var collector = new FilteredElementCollector(RevitApi.Doc)
      .OfClass(typeof(ElectricalSystem))
      .Cast<ElectricalSystem>();

    foreach (var electricalSystem in collector)
    {
      // Systems with a blank name go into neither list, so they cannot be selected.
      if (!string.IsNullOrWhiteSpace(electricalSystem!.Name))
      {
        var displayString = $"{electricalSystem.Name} [{electricalSystem.Id}]";
        Circuits.Add(displayString);
        _electricalSystems.Add(electricalSystem);
      }
    }

    if (Circuits.Count > 0)
      SelectedCircuit = Circuits[0];
  }

  private void LoadComponentSpecJsonData() // ComponentSpec.json の読み取り
  {
    try
    {
      // 埋め込みリソースから読み込み
      var assembly = Assembly.GetExecutingAssembly();
      var resourceName = "ObteRo.Data.Settings.ComponentSpec.json";

      using (var stream = assembly.GetManifestResourceStream(resourceName))
      using (var jsonReader = new StreamReader(stream!))
      {
        var json = jsonReader.ReadToEnd();
        var root = JsonDocument.Parse(json).RootElement;

        WiringMethods.Clear();
        MaterialOptions.Clear();
        CurrentRatings.Clear();

        // A missing key leaves its list empty and its selection as an empty string.
        LoadOptionsFromJson(root, "Wirings", WiringMethods);
        LoadOptionsFromJson(root, "Materials", MaterialOptions);
        LoadOptionsFromJson(root, "Currents", CurrentRatings);

        if (WiringMethods.Count > 0)
          SelectedWiringMethod = WiringMethods[0];
        if (MaterialOptions.Count > 0)
          SelectedMaterial = MaterialOptions[0];
        if (CurrentRatings.Count > 0)
          SelectedCurrentRating = CurrentRatings[0];
      }
    }
    catch (Exception ex)
    {
      throw new InvalidOperationException("ComponentSpec.json の読み込みエラー（埋め込みリソース）: " + ex.Message, ex);
    }
  }

  private void LoadOptionsFromJson(JsonElement root, string key, ObservableCollection<string> target)
  {
    if (root.TryGetProperty(key, out var element))
    {
      // EnumerateArray throws if the value is not an array, and GetString throws for a non-string
      // item; the caller wraps either error. Blank or null strings are skipped.
      foreach (var item in element.EnumerateArray())
      {
        var value = item.GetString();
        if (!string.IsNullOrWhiteSpace(value))
          target.Add(value);
      }
    }
  }

  public event PropertyChangedEventHandler? PropertyChanged;

  protected void OnPropertyChanged(string name)
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
  }

  private void UpdateOutdoorParameterAvailability()
  {
    // Written through the property, so IsOutdoor raises its own notification only when
    // normalization changes it.
    IsOutdoor = OutdoorParameterEditabilityDomainService.NormalizeOutdoorFlag(IsOutdoor, SelectedModelType);
    OnPropertyChanged(nameof(IsOutdoorParameterEnabled));
  }
}
