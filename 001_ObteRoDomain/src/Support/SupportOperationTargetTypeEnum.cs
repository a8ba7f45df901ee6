namespace ObteRo.Domain.Support;

/// <summary>
/// None means no target is set.
/// </summary>
public enum SupportOperationTargetTypeEnum
{
    None,
    Hanger,
    SeismicCeiling,
}
