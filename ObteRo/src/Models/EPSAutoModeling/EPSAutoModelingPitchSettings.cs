/*
 * Holds the default pitch and its lower and upper limits in millimetres, settable only at
 * initialization.
 */
namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// ピッチ値のデフォルトと上下限を表します。
/// </summary>
internal sealed class EPSAutoModelingPitchSettings
{
    public int DefaultMm { get; init; }

    public int MinMm { get; init; }

    public int MaxMm { get; init; }
}
