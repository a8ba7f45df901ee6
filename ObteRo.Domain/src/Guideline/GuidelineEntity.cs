/*
 * Represents a guideline as an origin and a direction tied to an element identifier, where
 * identity rather than geometry decides equality.
 */
using System;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Guideline;

/// <summary>
/// ガイドライン（原点と方向）を表すエンティティ。
/// IDはRevitのElementId相当。
/// </summary>
public class GuidelineEntity : IEquatable<GuidelineEntity>
{
    public ElementIdValueObject Id { get; }
    public PositionValueObject Origin { get; }
    public DirectionValueObject Direction { get; }

    public GuidelineEntity(ElementIdValueObject id, PositionValueObject origin, DirectionValueObject direction)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(direction);

        Id = id;
        Origin = origin;
        Direction = direction;
    }

    // Id による等値比較
    public bool Equals(GuidelineEntity other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Two guidelines with the same Id but different Origin or Direction are equal, and
        // GetHashCode uses only Id, so hash sets and dictionaries stay consistent with that.
        return Id.Equals(other.Id);
    }

    public override bool Equals(object obj) => Equals(obj as GuidelineEntity);

    public override int GetHashCode() => Id.GetHashCode();
}
