/*
 * Applies per-element colors from an id-to-color map, and restores colors from a map of the same
 * shape.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public interface ISupportSpanComponentColorRepository
{
    void ApplyColors(
        IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> componentColors);

    void RestoreColors(
        IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> componentColors);
}
