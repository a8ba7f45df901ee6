/*
 * Seven footer row names for voltage drop calculation results.
 */
namespace ObteRo.Models.VoltageDropCalculation;

public enum FooterRowName
{
    BusductSpec,
    BusductSize,
    Material,
    MaxVoltageDrop,
    MaxVoltageDropLength,
    SystemLoadCapacity,
    TrLoadCapacity
}
