/*
 * Represents a support part that has an element id and a color that can be replaced. Equality and
 * the hash code depend only on the id, so two instances with different colors compare equal and
 * share a hash.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.SupportPart
{
    public class SupportPartEntity : IEquatable<SupportPartEntity>
    {
        public ElementIdValueObject ElementId{ get; }
        public SupportPartEntity(ElementIdValueObject id,RgbColorValueObject color)
        {
            ArgumentNullException.ThrowIfNull(id, nameof(id));
            ArgumentNullException.ThrowIfNull(color, nameof(color));

            ElementId = id;
            PartColor = color;
        }
        public void ChangeColor(RgbColorValueObject color)
        {
            ArgumentNullException.ThrowIfNull(color, nameof(color));
            PartColor = color;
        }

        /// <summary>
        /// It is set only by the constructor and ChangeColor, and both reject null, so it is never
        /// null.
        /// </summary>
        protected RgbColorValueObject PartColor { get; private set; }

        public bool Equals(SupportPartEntity? other)
        {
            if(other is null)
            {
                return false;
            }
            return ElementId.Equals(other.ElementId);
        }

        public override bool Equals(object? obj)
        {
            return obj is SupportPartEntity entity && Equals(entity);
        }
        public override int GetHashCode()
        {
            return ElementId.GetHashCode();
        }
    }
}
