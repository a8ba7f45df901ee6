namespace ObteRo.Domain.Seismic;

/// <summary>
/// Default value is S, the first member.
/// </summary>
public enum SeismicClassEnum
{
    S,
    A,
    B,
}
