namespace ObteRo.Domain.Support;

/// <summary>
/// None means no target is set.
/// </summary>
public enum SupportOperationTargetTypeEnum
{
    None,
    Hanger,
    SeismicCeiling,
    // Same values under the names other parts use.
    HangerSupport = Hanger,
    SeismicCeilingSupport = SeismicCeiling,
    CeilingSeismic = SeismicCeiling,
    Unknown = None,
}
