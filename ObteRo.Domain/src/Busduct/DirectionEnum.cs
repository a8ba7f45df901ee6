namespace ObteRo.Domain.Busduct;

/// <summary>
/// Layout direction of a run. None means it was not determined; Unknown means no connector
/// decided it.
/// </summary>
public enum DirectionEnum
{
    None,
    Horizontal,
    Vertical,
    Unknown,
}
