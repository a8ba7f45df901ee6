/*
 * Holds, for one model, a nested lookup from wiring system to material to allowed rated currents.
 * A layout form can walk it one step at a time: first a wiring system, then a material, then a
 * current. A miss at either level gives an empty list instead of null or an exception.
 */
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Circuit;

/// <summary>
/// 回路設計で選択できる型式ごとの仕様（布設方法→材質→定格電流）。
/// </summary>
public sealed class CircuitLayoutSpecValueObject
{
    /// <summary>型式</summary>
    public ComponentModel ModelType { get; }

    /// <summary>布設方法ごとの、材質と定格電流の選択肢</summary>
    public IReadOnlyDictionary<WiringSystemValueObject, IReadOnlyDictionary<MaterialValueObject, IReadOnlyList<RatedCurrentValueObject>>> WiringSystems { get; }

    public CircuitLayoutSpecValueObject(
        ComponentModel modelType,
        IReadOnlyDictionary<WiringSystemValueObject, IReadOnlyDictionary<MaterialValueObject, IReadOnlyList<RatedCurrentValueObject>>> wiringSystems)
    {
        ArgumentNullException.ThrowIfNull(wiringSystems);
        ModelType = modelType;
        WiringSystems = wiringSystems;
    }

    /// <summary>
    /// 指定した布設方法で選択できる材質を返す。該当がなければ空。
    /// </summary>
    public IReadOnlyList<MaterialValueObject> GetMaterialsForWiringSystem(WiringSystemValueObject wiringSystem)
    {
        // Materials come from the inner dictionary's keys, so their order is that dictionary's
        // enumeration order.
        return WiringSystems.TryGetValue(wiringSystem, out var materials)
            ? materials.Keys.ToList()
            : [];
    }

    /// <summary>
    /// 指定した布設方法・材質で選択できる定格電流を返す。該当がなければ空。
    /// </summary>
    public IReadOnlyList<RatedCurrentValueObject> GetRatedCurrentsForMaterial(
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material)
    {
        // Both lookups must succeed. The stored list is returned as it is, not copied.
        return WiringSystems.TryGetValue(wiringSystem, out var materials)
            && materials.TryGetValue(material, out var ratedCurrents)
            ? ratedCurrents
            : [];
    }
}
