/*
 * A named circuit whose equality and hash use only the element ID value. Two instances with the
 * same ID but different names are therefore equal.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Circuit;

/// <summary>
/// 回路（電気系統）を表すエンティティ。IDで同一性を判定する。
/// </summary>
public sealed class CircuitEntity : IEquatable<CircuitEntity>
{
    /// <summary>回路の要素ID</summary>
    public ElementIdValueObject Id { get; }

    /// <summary>回路名</summary>
    public string Name { get; }

    public CircuitEntity(ElementIdValueObject id, string name)
    {
        ArgumentNullException.ThrowIfNull(id);
        Id = id;
        // A null name becomes empty, so Name and ToString never return null.
        Name = name ?? string.Empty;
    }

    public bool Equals(CircuitEntity? other)
    {
        return other is not null && Id.Value == other.Id.Value;
    }

    public override bool Equals(object? obj) => Equals(obj as CircuitEntity);

    public override int GetHashCode() => Id.Value.GetHashCode();

    public override string ToString() => Name;
}
