/*
 * Represents a named level at a finite elevation whose identity is its ElementId alone. The
 * constructor rejects a null id, a blank name and NaN or infinite elevations. Equality and hashing
 * both use only ElementId, so levels with the same id but different names or elevations compare
 * equal.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Level;

/// <summary>
/// 電線管ルート領域の最も軽い抽象化モデルにおけるレベルオブジェクト
/// </summary>
public class LevelEntity : IEquatable<LevelEntity>
{
    /// <summary>エンティティを識別するID</summary>
    public ElementIdValueObject ElementId { get; }

    /// <summary>レベル名</summary>
    public string Name { get; }

    /// <summary>レベルの標高座標</summary>
    public double Elevation { get; }

    public LevelEntity(ElementIdValueObject id, string name, double elevation)
    {
        ArgumentNullException.ThrowIfNull(id);
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("レベル名は空白ではない必要があります。", nameof(name));
        }
        if (double.IsNaN(elevation) || double.IsInfinity(elevation))
        {
            throw new ArgumentOutOfRangeException(nameof(elevation), "レベルの高さは有限の値である必要があります。");
        }

        ElementId = id;
        Name = name;
        Elevation = elevation;
    }

    /// <summary>
    /// エンティティIDが同一であることのチェック
    /// </summary>
    public bool Equals(LevelEntity? other)
    {
        if (other is null) return false;
        return ElementId.Equals(other.ElementId);
    }

    public override bool Equals(object? obj)
    {
        // Null, or any object that is not a LevelEntity, compares unequal.
        return obj is LevelEntity other && Equals(other);
    }

    public override int GetHashCode()
    {
        return ElementId.GetHashCode();
    }
}
