/*
 * Creates a shaft opening through a rectangle between two levels, then tries to set the opening's
 * bottom and top offsets by parameter name. Each offset is looked up under several localized and
 * English names. A warning is added, at most once per factory, when either offset cannot be set.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ObteRo.Services.EPSAutoModeling.Preview;

internal sealed class ShaftFactory
{
    private readonly Document _doc;
    /// <summary>
    /// Limits the missing-offset warning to one per instance, across all openings it creates.
    /// </summary>
    private bool _warnedMissingOffsetParameters;

    public ShaftFactory(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    public Opening CreateRectShaftOpening(
        Level bottomLevel,
        Level topLevel,
        XYZ minXY,
        XYZ maxXY,
        double bottomOffsetInternal,
        double topOffsetInternal,
        ICollection<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(bottomLevel);
        ArgumentNullException.ThrowIfNull(topLevel);

        // Using the same level for both ends is rejected before anything in the document changes.
        if (bottomLevel.Id == topLevel.Id)
        {
            throw new ArgumentException("Bottom and top levels must be different.");
        }

        // The profile is drawn at the bottom level's elevation; the offsets are applied afterwards
        // as parameter values.
        var profile = BuildRectProfile(minXY, maxXY, bottomLevel.Elevation);
        var opening = _doc.Create.NewOpening(bottomLevel, topLevel, profile);
        // Regenerates so the new opening is current before its parameters are looked up and set.
        // The second regeneration, after the offsets, updates it again.
        _doc.Regenerate();

        var bottomApplied = TrySetOffset(opening, new[] { "基準レベル オフセット", "基準レベルオフセット", "下部レベル オフセット", "下部レベルオフセット", "下部オフセット", "底部オフセット", "Bottom Offset", "Base Offset" }, bottomOffsetInternal);
        var topApplied = TrySetOffset(opening, new[] { "上部レベル オフセット", "上部レベルオフセット", "上部オフセット", "頂部オフセット", "Top Offset" }, topOffsetInternal);

        if (warnings != null)
        {
            // Warns only when a list is passed. Without one the flag stays unset, so a later call
            // that passes a list can still warn.
            if (!bottomApplied || !topApplied)
            {
                if (!_warnedMissingOffsetParameters)
                {
                    warnings.Add("シャフト開口の上下オフセットパラメータが見つからないため、高さを厳密に合わせられない可能性があります。");
                    _warnedMissingOffsetParameters = true;
                }
            }
        }

        _doc.Regenerate();
        return opening;
    }

    private CurveArray BuildRectProfile(XYZ minXY, XYZ maxXY, double zElevation)
    {
        var curves = new CurveArray();
        var p1 = new XYZ(minXY.X, minXY.Y, zElevation);
        var p2 = new XYZ(maxXY.X, minXY.Y, zElevation);
        var p3 = new XYZ(maxXY.X, maxXY.Y, zElevation);
        var p4 = new XYZ(minXY.X, maxXY.Y, zElevation);

        curves.Append(Line.CreateBound(p1, p2));
        curves.Append(Line.CreateBound(p2, p3));
        curves.Append(Line.CreateBound(p3, p4));
        curves.Append(Line.CreateBound(p4, p1));
        return curves;
    }

    private bool TrySetOffset(Opening opening, IReadOnlyList<string> candidateNames, double offsetInternal)
    {
        // Names are tried in order, and the first one the opening has decides the result. If that
        // parameter is not a double, the method returns false without trying later names.
        foreach (var name in candidateNames)
        {
            var parameter = opening.LookupParameter(name);
            if (parameter == null) continue;
            if (parameter.StorageType != StorageType.Double) return false;
            parameter.Set(offsetInternal);
            return true;
        }

        return false;
    }
}
