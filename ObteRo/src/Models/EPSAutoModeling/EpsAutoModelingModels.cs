/*
 * Declares plain data carriers for floor rows and support bracket placement. It also declares a
 * mutable summary for one floor label and model type, which widens a column range and records
 * which support marker kinds were seen.
 */
namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// A record struct, so two specs with equal fields compare equal.
/// </summary>
public readonly record struct EpsAutoModelingFloorRowSpec(
    string Floor,
    double FloorHeightMm,
    double SlMm,
    double SlabThicknessMm,
    bool IsAtrium);

public sealed record EpsAutoModelingFloorSupportBracketPlacementRequest(
    string FloorLabel,
    int ColumnIndex,
    string SystemName,
    string ModelType,
    EPSAutoModelingFloorBottomMarkerKind MarkerKind,
    EpsAutoModelingSupportSteelType SupportSteelType,
    int SystemIndex,
    int SystemCount,
    string RatedCurrent,
    string WiringPattern);

internal sealed class EpsAutoModelingFloorSupportMarkerSummary
{
    public EpsAutoModelingFloorSupportMarkerSummary(string floorLabel, string modelType, int minColumnIndex, int maxColumnIndex)
    {
        FloorLabel = floorLabel;
        // A null model type is stored as an empty string.
        ModelType = modelType ?? string.Empty;
        MinColumnIndex = minColumnIndex;
        MaxColumnIndex = maxColumnIndex;
    }

    public string FloorLabel { get; }

    public string ModelType { get; }

    public int MinColumnIndex { get; }

    /// <summary>
    /// Only the upper bound can move, and ExtendToColumn only raises it, so the range never
    /// shrinks.
    /// </summary>
    public int MaxColumnIndex { get; private set; }

    public bool HasFixed { get; private set; }

    public bool HasSpring { get; private set; }

    public bool HasMid { get; private set; }

    public bool ContainsColumnIndex(int columnIndex)
    {
        return columnIndex >= MinColumnIndex && columnIndex <= MaxColumnIndex;
    }

    /// <summary>
    /// Counts columns inclusively: for example, a range from 2 to 4 gives 3.
    /// </summary>
    public int GetSystemCount()
    {
        return MaxColumnIndex - MinColumnIndex + 1;
    }

    public void ExtendToColumn(int columnIndex)
    {
        if (columnIndex > MaxColumnIndex)
        {
            MaxColumnIndex = columnIndex;
        }
    }

    /// <summary>
    /// Flags only turn on, and kinds without a case, such as None, leave them unchanged.
    /// </summary>
    public void ApplyMarker(EPSAutoModelingFloorBottomMarkerKind kind)
    {
        switch (kind)
        {
            case EPSAutoModelingFloorBottomMarkerKind.FixedSupportMaterial:
                HasFixed = true;
                break;
            case EPSAutoModelingFloorBottomMarkerKind.SpringSupportMaterial:
                HasSpring = true;
                break;
            case EPSAutoModelingFloorBottomMarkerKind.MidSupportMaterial:
                HasMid = true;
                break;
        }
    }
}
