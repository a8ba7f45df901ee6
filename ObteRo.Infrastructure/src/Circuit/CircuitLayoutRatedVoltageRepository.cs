/*
 * Lists the rated voltages offered for a component model. It scans every family type in the
 * document and keeps those whose model matches, whose type is an electrical device and whose shape
 * is single-line. It reads each kept type's rated voltage and hands the list to a domain service
 * that builds the editable options. Results are cached per model for the life of the instance, so
 * the document is scanned at most once per model.
 */
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Infrastructure.Circuit;

/// <summary>
/// 回路設計定格電圧リポジトリ
/// </summary>
public sealed class CircuitLayoutRatedVoltageRepository : ObteRo.Domain.Circuit.ICircuitLayoutRatedVoltageRepository
{
    #region Fields
    private readonly Autodesk.Revit.DB.Document _document;
    /// <summary>
    /// Keyed by model and filled only by GetAvailableRatedVoltages, never cleared, so types added
    /// to the document after the first call for a model are not reflected for that model.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<ComponentModel, System.Collections.Generic.IReadOnlyList<RatedVoltageValueObject>> _cache = new();

    #endregion
    #region Constructor
    /// <summary>
    /// 回路設計定格電圧リポジトリを初期化します。
    /// </summary>
    public CircuitLayoutRatedVoltageRepository(Autodesk.Revit.DB.Document document)
    {
        System.ArgumentNullException.ThrowIfNull(document);
        _document = document;
    }
    #endregion
    #region Interface Implementations
    /// <summary>
    /// 利用可能な定格電圧一覧を取得します。
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<RatedVoltageValueObject> GetAvailableRatedVoltages(ComponentModel model)
    {
        if (_cache.TryGetValue(model, out var cached))
        {
            return cached;
        }
        var allOptions = new System.Collections.Generic.List<RatedVoltageValueObject>();
        foreach (var symbol in new Autodesk.Revit.DB.FilteredElementCollector(_document)
            .OfClass(typeof(Autodesk.Revit.DB.FamilySymbol))
            .Cast<Autodesk.Revit.DB.FamilySymbol>())
        {
            if (IsTargetSymbol(symbol, model))
            {
                var ratedVoltage = ObteRo.Infrastructure.StructuralComponent.RatedVoltageReader.GetRatedVoltageFromFamilySymbol(symbol);
                // One entry per matching type; two types with the same voltage each add an entry,
                // and duplicates are not removed here.
                allOptions.Add(ratedVoltage);
            }
        }
        var editableOptions = ObteRo.Domain.Circuit.CircuitLayoutRatedVoltageSelectionDomainService.CreateEditableOptions(allOptions);
        _cache[model] = editableOptions;
        return editableOptions;
    }
    #endregion
    #region Private Methods
    /// <summary>
    /// 指定されたファミリシンボルが対象かどうかを判定します。
    /// </summary>
    private static bool IsTargetSymbol(Autodesk.Revit.DB.FamilySymbol familySymbol, ComponentModel model)
    {
        // All three checks must match, and the method returns at the first mismatch, so the type
        // and shape readers only run for types of the requested model.
        var componentModel = ObteRo.Infrastructure.StructuralComponent.ComponentModelReader.GetComponentModelFromFamilySymbol(familySymbol);
        if (componentModel != model)
        {
            return false;
        }
        var componentType = ObteRo.Infrastructure.StructuralComponent.ComponentTypeReader.GetComponentTypeFromFamilySymbol(familySymbol);
        if (componentType != ComponentType.ElectricalDevice)
        {
            return false;
        }
        var componentShape = ObteRo.Infrastructure.StructuralComponent.ComponentShapeReader.GetComponentShapeFromFamilySymbol(familySymbol);
        return componentShape == ComponentShape.SingleLine;
    }
    #endregion
}
