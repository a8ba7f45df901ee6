/*
 * Models a steel support part holding a spec and a unit weight, both null-checked at construction,
 * and derives a weight object from a given length.
 */
using System;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.SupportPart
{
    /// <summary>
    /// 支持材・鋼材のEntity
    /// </summary>
    public class SteelPartEntity : SupportPartEntity
    {
        public SteelSpecValueObject Spec { get; }

        public UnitWeightValueObject UnitWeight { get; }

        public SteelPartEntity(ElementIdValueObject id,
                               RgbColorValueObject color,
                               SteelSpecValueObject spec,
                               UnitWeightValueObject unitWeight)
            : base(id, color)
        {
            // 引数チェック
            ArgumentNullException.ThrowIfNull(spec);
            ArgumentNullException.ThrowIfNull(unitWeight);
            
            Spec = spec;
            UnitWeight = unitWeight;
        }
           
        /// <summary>
        /// The result is built from the stored unit weight and the passed length; a null length
        /// throws before any object is made.
        /// </summary>
        public WeightValueObject CalculateWeight(LengthValueObject length)
        {
            ArgumentNullException.ThrowIfNull(length);
            return new WeightValueObject(UnitWeight, length);
        }
    }
}
