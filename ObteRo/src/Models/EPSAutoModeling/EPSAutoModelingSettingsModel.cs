/*
 * Holds EPS auto-modeling settings as init-only sections, each created empty by default, plus
 * string-keyed option lists and default demand and power factors.
 */
namespace ObteRo.Models.EPSAutoModeling;

using System.Collections.Generic;

internal sealed class EPSAutoModelingSettingsModel
{
    public EPSAutoModelingEpsNameSettings EpsName { get; init; } = new();
    public EPSAutoModelingSystemNameSettings SystemName { get; init; } = new();
    public EPSAutoModelingPitchSettings Pitch { get; init; } = new();
    public EPSAutoModelingBusductModelSettings BusductModel { get; init; } = new();
    public EPSAutoModelingSupportLayoutSettings SupportLayout { get; init; } = new();
    public Dictionary<string, IReadOnlyList<string>> WiringCableType { get; init; } = new();
    /// <summary>
    /// Keys use the default case-sensitive comparer, and the lists are kept as given.
    /// </summary>
    public Dictionary<string, IReadOnlyList<string>> BranchCapacityByModelType { get; init; } = new();
    public string DefaultDemandFactor { get; init; } = string.Empty;
    public string DefaultPowerFactor { get; init; } = string.Empty;
}

internal sealed class EPSAutoModelingSupportLayoutSettings
{
    public int AdditionalSpringSupportThresholdMm { get; init; }
}

/// <summary>
/// Identifies a shaft span by bottom and top floor labels and a column index.
/// </summary>
public sealed record EpsAutoModelingShaftSpanRequest(
    string BottomFloorLabel,
    string TopFloorLabel,
    int ColumnIndex);
