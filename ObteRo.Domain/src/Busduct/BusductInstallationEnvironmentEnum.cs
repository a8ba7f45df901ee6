namespace ObteRo.Domain.Busduct;

/// <summary>
/// Installation environment of a busduct: indoor or outdoor.
/// </summary>
public enum BusductInstallationEnvironmentEnum
{
    Indoor,
    Outdoor,
}
