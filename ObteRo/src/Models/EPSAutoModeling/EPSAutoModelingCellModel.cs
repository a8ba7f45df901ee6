/*
 * Holds the display state of one cell as bindable properties: a few stored fields (range flags,
 * tap direction, line cut, marker kinds and two texts) and many read-only flags computed from
 * them. Each setter of a stored field goes through SetProperty. SetProperty raises PropertyChanged
 * for that property only when the value really changes. The setter then raises it by name for each
 * computed property that reads the field, so bound views refresh. CopyFrom and Clear write through
 * the same setters, so they raise events only for values that differ.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObteRo.Models.EPSAutoModeling;

public sealed class EPSAutoModelingCellModel : INotifyPropertyChanged
{
    /// <summary>
    /// These nine fields are the only stored state, and every computed flag and MarkerText is
    /// derived from them. A new computed property must be added to the notification list of each
    /// setter whose field it reads, or bound views will show stale values.
    /// </summary>
    private bool _isInRange;
    private bool _isStart;
    private bool _isEnd;
    private EPSAutoModelingTapDirection _tapDirection;
    private EPSAutoModelingLineCut _cut;
    private EPSAutoModelingFloorBottomMarkerKind _floorBottomMarkerKind;
    private string _tapLabel = string.Empty;
    private string _footerText = string.Empty;
    private EPSAutoModelingMarkerKind _markerKind;

    public bool IsInRange
    {
        get => _isInRange;
        set
        {
            // SetProperty returns false when the value is unchanged, and the early return then
            // also suppresses the dependent notifications below.
            if (!SetProperty(ref _isInRange, value))
            {
                return;
            }

            // Both line halves read IsInRange directly, and the two end endpoints read it through
            // those halves.
            OnPropertyChanged(nameof(ShowLineTopHalf));
            OnPropertyChanged(nameof(ShowLineBottomHalf));
            OnPropertyChanged(nameof(ShowTopEndpoint));
            OnPropertyChanged(nameof(ShowBottomEndpoint));
        }
    }

    public bool IsStart
    {
        get => _isStart;
        set
        {
            if (!SetProperty(ref _isStart, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowTopEndpoint));
        }
    }

    public bool IsEnd
    {
        get => _isEnd;
        set
        {
            if (!SetProperty(ref _isEnd, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowBottomEndpoint));
        }
    }

    public bool HasTap
    {
        get => TapDirection != EPSAutoModelingTapDirection.None;
        set
        {
            // True keeps an existing Normal or Reverse direction and turns None into Normal, while
            // false clears to None. The check skips a redundant assignment, though TapDirection
            // would also ignore an equal value.
            EPSAutoModelingTapDirection nextDirection = value
                ? TapDirection == EPSAutoModelingTapDirection.None ? EPSAutoModelingTapDirection.Normal : TapDirection
                : EPSAutoModelingTapDirection.None;
            if (TapDirection != nextDirection)
            {
                TapDirection = nextDirection;
            }
        }
    }

    public EPSAutoModelingTapDirection TapDirection
    {
        get => _tapDirection;
        set
        {
            if (!SetProperty(ref _tapDirection, value))
            {
                return;
            }

            // HasTap, IsReverseTap and both tap dashed lines are all computed from TapDirection.
            OnPropertyChanged(nameof(HasTap));
            OnPropertyChanged(nameof(IsReverseTap));
            OnPropertyChanged(nameof(ShowTapDashedLineTopHalf));
            OnPropertyChanged(nameof(ShowTapDashedLineBottomHalf));
        }
    }

    public bool IsReverseTap
    {
        get => TapDirection == EPSAutoModelingTapDirection.Reverse;
        set
        {
            // Setting false while there is no tap is ignored, so it does not create a Normal tap.
            // Otherwise true gives Reverse and false gives Normal: for example, Reverse set to
            // false becomes Normal, not None.
            if (TapDirection == EPSAutoModelingTapDirection.None && value == false)
            {
                return;
            }

            TapDirection = value
                ? EPSAutoModelingTapDirection.Reverse
                : EPSAutoModelingTapDirection.Normal;
        }
    }

    public EPSAutoModelingLineCut Cut
    {
        get => _cut;
        set
        {
            if (!SetProperty(ref _cut, value))
            {
                return;
            }

            // Cut is read by both line halves, the center endpoint, both end endpoints (through
            // the halves), both cut flags and the Fejd and Side dashed lines.
            OnPropertyChanged(nameof(ShowLineTopHalf));
            OnPropertyChanged(nameof(ShowLineBottomHalf));
            OnPropertyChanged(nameof(ShowCenterEndpoint));
            OnPropertyChanged(nameof(ShowTopEndpoint));
            OnPropertyChanged(nameof(ShowBottomEndpoint));
            OnPropertyChanged(nameof(IsUpperCut));
            OnPropertyChanged(nameof(IsLowerCut));
            OnPropertyChanged(nameof(ShowFejdDashedLineTopHalf));
            OnPropertyChanged(nameof(ShowFejdDashedLineBottomHalf));
            OnPropertyChanged(nameof(ShowSideDashedLineLeft));
        }
    }

    public EPSAutoModelingFloorBottomMarkerKind FloorBottomMarkerKind
    {
        get => _floorBottomMarkerKind;
        set
        {
            if (!SetProperty(ref _floorBottomMarkerKind, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowFloorBottomSolidMarker));
            OnPropertyChanged(nameof(ShowFloorBottomOutlineMarker));
            OnPropertyChanged(nameof(ShowFloorBottomOutlineWithLegsMarker));
        }
    }

    public string TapLabel
    {
        get => _tapLabel;
        set => SetProperty(ref _tapLabel, value);
    }

    public string FooterText
    {
        get => _footerText;
        // Null is stored as an empty string, so FooterText does not become null through this
        // setter.
        set => SetProperty(ref _footerText, value ?? string.Empty);
    }

    public string MarkerText
    {
        get => MarkerKind switch
        {
            EPSAutoModelingMarkerKind.D => "D",
            EPSAutoModelingMarkerKind.Fejd => "FEJD",
            EPSAutoModelingMarkerKind.Side => "SIDE",
            _ => string.Empty
        };
        // Parsing trims the text and ignores case, so " fejd " gives Fejd and the getter then
        // returns "FEJD". Any unrecognised text, null included, gives None and an empty
        // MarkerText.
        set => MarkerKind = ParseMarkerKind(value);
    }

    public EPSAutoModelingMarkerKind MarkerKind
    {
        get => _markerKind;
        set
        {
            if (!SetProperty(ref _markerKind, value))
            {
                return;
            }

            OnPropertyChanged(nameof(MarkerText));
            OnPropertyChanged(nameof(HasMarker));
            OnPropertyChanged(nameof(IsDMarker));
            OnPropertyChanged(nameof(IsFejdMarker));
            OnPropertyChanged(nameof(IsSideEntryMarker));
            OnPropertyChanged(nameof(ShowFilledMarker));
            OnPropertyChanged(nameof(ShowFejdDashedLineTopHalf));
            OnPropertyChanged(nameof(ShowFejdDashedLineBottomHalf));
            OnPropertyChanged(nameof(ShowSideDashedLineLeft));
        }
    }

    /// <summary>
    /// Example: with IsInRange true and Cut UpperEnd, the top half is hidden, the bottom half is
    /// shown and ShowCenterEndpoint is true. With IsInRange false, neither half shows whatever the
    /// cut.
    /// </summary>
    public bool ShowLineTopHalf => IsInRange && Cut != EPSAutoModelingLineCut.UpperEnd;

    public bool ShowLineBottomHalf => IsInRange && Cut != EPSAutoModelingLineCut.LowerEnd;

    public bool ShowCenterEndpoint => Cut != EPSAutoModelingLineCut.None;

    /// <summary>
    /// An end endpoint needs its flag plus a visible half on that side, so a cut on that side hides
    /// it even when IsStart or IsEnd is set.
    /// </summary>
    public bool ShowTopEndpoint => IsStart && ShowLineTopHalf;

    public bool ShowBottomEndpoint => IsEnd && ShowLineBottomHalf;

    public bool IsUpperCut => Cut == EPSAutoModelingLineCut.UpperEnd;

    public bool IsLowerCut => Cut == EPSAutoModelingLineCut.LowerEnd;

    public bool HasMarker => MarkerKind != EPSAutoModelingMarkerKind.None;

    public bool IsDMarker => MarkerKind == EPSAutoModelingMarkerKind.D;

    public bool IsFejdMarker => MarkerKind == EPSAutoModelingMarkerKind.Fejd;

    public bool IsSideEntryMarker => MarkerKind == EPSAutoModelingMarkerKind.Side;

    public bool ShowFilledMarker => IsFejdMarker || IsSideEntryMarker;

    public bool ShowFejdDashedLineTopHalf => IsFejdMarker && IsUpperCut;

    public bool ShowFejdDashedLineBottomHalf => IsFejdMarker && IsLowerCut;

    /// <summary>
    /// Unlike the Fejd dashed lines, which each need one particular cut end, the Side dashed line
    /// shows for either cut end.
    /// </summary>
    public bool ShowSideDashedLineLeft => IsSideEntryMarker && Cut != EPSAutoModelingLineCut.None;

    /// <summary>
    /// Reverse draws the tap dashed line in the top half and Normal draws it in the bottom half;
    /// None draws neither.
    /// </summary>
    public bool ShowTapDashedLineTopHalf => TapDirection == EPSAutoModelingTapDirection.Reverse;

    public bool ShowTapDashedLineBottomHalf => TapDirection == EPSAutoModelingTapDirection.Normal;

    public bool ShowFloorBottomSolidMarker => FloorBottomMarkerKind == EPSAutoModelingFloorBottomMarkerKind.FixedSupportMaterial;

    public bool ShowFloorBottomOutlineMarker => FloorBottomMarkerKind == EPSAutoModelingFloorBottomMarkerKind.MidSupportMaterial;

    public bool ShowFloorBottomOutlineWithLegsMarker => FloorBottomMarkerKind == EPSAutoModelingFloorBottomMarkerKind.SpringSupportMaterial;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Copies each stored field through the public setters, so listeners on this instance get
    /// change events only for values that differ from the source. Copying TapDirection directly
    /// also brings HasTap and IsReverseTap along with it.
    /// </summary>
    public void CopyFrom(EPSAutoModelingCellModel source)
    {
        ArgumentNullException.ThrowIfNull(source);

        IsInRange = source.IsInRange;
        IsStart = source.IsStart;
        IsEnd = source.IsEnd;
        TapDirection = source.TapDirection;
        Cut = source.Cut;
        FloorBottomMarkerKind = source.FloorBottomMarkerKind;
        TapLabel = source.TapLabel;
        FooterText = source.FooterText;
        MarkerKind = source.MarkerKind;
    }

    /// <summary>
    /// Resets each stored field to its default through the setters, raising events only for fields
    /// that were not already at that value.
    /// </summary>
    public void Clear()
    {
        IsInRange = false;
        IsStart = false;
        IsEnd = false;
        TapDirection = EPSAutoModelingTapDirection.None;
        Cut = EPSAutoModelingLineCut.None;
        FloorBottomMarkerKind = EPSAutoModelingFloorBottomMarkerKind.None;
        TapLabel = string.Empty;
        FooterText = string.Empty;
        MarkerKind = EPSAutoModelingMarkerKind.None;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The default comparer gives ordinal equality for the strings and value equality for the
        // enums and bools stored here.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private EPSAutoModelingMarkerKind ParseMarkerKind(string? markerText)
    {
        // Null text yields a null switch value, which falls to the default None arm.
        return markerText?.Trim().ToUpperInvariant() switch
        {
            "D" => EPSAutoModelingMarkerKind.D,
            "FEJD" => EPSAutoModelingMarkerKind.Fejd,
            "SIDE" => EPSAutoModelingMarkerKind.Side,
            _ => EPSAutoModelingMarkerKind.None
        };
    }
}
