namespace ObteRo.Domain.Busduct;

/// <summary>
/// Busduct model series.
/// </summary>
public enum BusductModelEnum
{
    EBD,
    SST,
    SHV,
}
