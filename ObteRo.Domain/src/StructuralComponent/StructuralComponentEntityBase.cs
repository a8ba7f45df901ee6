/*
 * Gives structural-component entities identity equality based on their element ID. Two objects of
 * the same concrete type with the same Id.Value count as equal, whatever their other state.
 * Equals, GetHashCode and the == and != operators all route through the typed Equals, which keeps
 * them consistent.
 */
using ObteRo.Domain.Instance;


namespace ObteRo.Domain.StructuralComponent
{
    /// <summary>
    /// 構造物部材のエンティティ基底。
    /// IDを持つ実体として扱う。
    /// </summary>
    public abstract class StructuralComponentEntityBase : IEquatable<StructuralComponentEntityBase>
    {
        /// <summary>
        /// Revit要素ID。
        /// </summary>
        public ElementIdValueObject Id { get; }

        /// <summary>
        /// Revit要素IDを指定して初期化する。
        /// </summary>
        /// <param name="id">Revit要素ID。</param>
        protected StructuralComponentEntityBase(ElementIdValueObject id)
        {
            // Id must not be null, because equality and hashing read Id.Value without a null
            // check.
            ArgumentNullException.ThrowIfNull(id);
            Id = id;
        }

        /// <summary>
        /// 指定したオブジェクトと等価か判定する。
        /// </summary>
        /// <param name="other">比較対象。</param>
        /// <returns>等価ならTrue。</returns>
        public bool Equals(StructuralComponentEntityBase? other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // 型が違うものは等価にしない
            if (GetType() != other.GetType())
            {
                return false;
            }

            // 同一型であればIDで比較する
            return Id.Value == other.Id.Value;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as StructuralComponentEntityBase);
        }

        /// <summary>
        /// Hashing only Id.Value keeps equal objects on the same hash; different subtypes sharing
        /// an ID collide but stay unequal.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.Value.GetHashCode();
        }

        public static bool operator ==(StructuralComponentEntityBase? left, StructuralComponentEntityBase? right)
        {
            // A null left operand is handled here because calling Equals on it would throw; null
            // == null is true.
            if (left is null)
            {
                return right is null;
            }

            return left.Equals(right);
        }

        public static bool operator !=(StructuralComponentEntityBase? left, StructuralComponentEntityBase? right)
        {
            return !(left == right);
        }
    }
}
