namespace ObteRo.Domain.Busduct;

/// <summary>
/// Busduct is the HD shape; every other shape is Other.
/// </summary>
public enum BusductShapeEnum
{
    Busduct,
    Other,
}
