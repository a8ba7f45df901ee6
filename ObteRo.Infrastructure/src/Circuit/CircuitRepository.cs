/*
 * Reads the electrical systems of a Revit document as domain circuits, and converts a single
 * system's circuit path into domain positions.
 */
using ObteRo.Infrastructure.Converters;

namespace ObteRo.Infrastructure.Circuit;

/// <summary>
/// 回路リポジトリ
/// </summary>
public class CircuitRepository : ObteRo.Domain.Circuit.ICircuitRepository
{
    #region Fields
    private readonly Autodesk.Revit.DB.Document _document;
    #endregion
    #region Constructor
    /// <summary>
    /// 回路リポジトリを初期化します。
    /// </summary>
    public CircuitRepository(Autodesk.Revit.DB.Document document)
    {
        System.ArgumentNullException.ThrowIfNull(document);
        _document = document;
    }
    #endregion
    #region Interface Implementations
    /// <summary>
    /// 全ての回路を取得します。
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ObteRo.Domain.Circuit.CircuitEntity> GetAllCircuits()
    {
        var circuits = new System.Collections.Generic.List<ObteRo.Domain.Circuit.CircuitEntity>();
        var electricalSystems = new Autodesk.Revit.DB.FilteredElementCollector(_document)
            .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
            .Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>();
        foreach (var electricalSystem in electricalSystems)
        {
            // Systems whose name is null, empty or whitespace are left out of the list.
            if (string.IsNullOrWhiteSpace(electricalSystem.Name))
            {
                continue;
            }
            var id = RevitTypeConverter.ToElementIdValueObject(electricalSystem.Id);
            var circuit = new ObteRo.Domain.Circuit.CircuitEntity(id, electricalSystem.Name);
            circuits.Add(circuit);
        }
        // Returns a read-only wrapper over the list built here.
        return circuits.AsReadOnly();
    }

    /// <summary>
    /// 指定回路の機器間配線経路を取得します。
    /// </summary>
    public ObteRo.Domain.Circuit.CircuitPathValueObject? GetCircuitPath(ObteRo.Domain.Instance.ElementIdValueObject circuitId)
    {
        System.ArgumentNullException.ThrowIfNull(circuitId);

        var revitId = RevitTypeConverter.ToElementId(circuitId);
        // An id that no longer resolves, or that resolves to something other than an electrical
        // system, gives null rather than an exception.
        if (_document.GetElement(revitId) is not Autodesk.Revit.DB.Electrical.ElectricalSystem electricalSystem)
        {
            return null;
        }

        var pathXyzs = electricalSystem.GetCircuitPath();
        // At least two points are needed to form one segment, so a null or shorter path gives
        // null.
        if (pathXyzs == null || pathXyzs.Count < 2)
        {
            return null;
        }

        // Points keep Revit's order, so consecutive pairs describe the segments that
        // ElectricalCircuitSelector draws.
        return new ObteRo.Domain.Circuit.CircuitPathValueObject(
            pathXyzs.Select(xyz => ObteRo.Infrastructure.Geometry.GeometryConverter.ToPositionValueObject(xyz)).ToList());
    }
    #endregion
}
