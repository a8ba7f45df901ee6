/*
 * One busduct type entry as three strings (phase, spec, size), each empty unless set at
 * initialization.
 */
namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// 母線型式定義モデル。
/// </summary>
internal sealed class EPSAutoModelingCableSpecificationModel
{
    public string Phase { get; init; } = string.Empty;

    public string BusductSpec { get; init; } = string.Empty;

    public string BusductSize { get; init; } = string.Empty;
}
