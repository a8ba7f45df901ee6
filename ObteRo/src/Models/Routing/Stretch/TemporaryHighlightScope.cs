/*
 * Temporarily overrides the graphics of the given elements in one view and restores them on
 * Dispose. The constructor saves each element's current overrides and applies the highlight in its
 * own transaction. Dispose writes the saved settings back in a second transaction. Because both
 * steps start transactions, the scope has to be created and disposed while no other transaction is
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ObteRo.Models.Routing.Stretch;

public sealed class TemporaryHighlightScope : IDisposable
{
    private readonly Document _doc;
    private readonly Autodesk.Revit.DB.View _view;
    private readonly IList<ElementId> _targets;
    private readonly Dictionary<ElementId, OverrideGraphicSettings> _backup = new();
    private bool _disposed;

    public TemporaryHighlightScope(
        Document doc,
        Autodesk.Revit.DB.View view,
        IEnumerable<ElementId> targetIds,
        OverrideGraphicSettings graphicSetting)
    {
        _doc = doc;
        _view = view;

        // Duplicate ids are removed and a null sequence becomes empty. With no targets, no
        // transaction is opened either here or in Dispose.
        _targets = targetIds?.Distinct().ToList() ?? new List<ElementId>();
        if (_targets.Count == 0)
            return;

        using Transaction t = new(_doc, "Apply Highlight OGS");
        t.Start();

        foreach (ElementId id in _targets)
        {
            // The existing override is saved before it is replaced, so Dispose can put it back.
            _backup[id] = _view.GetElementOverrides(id);
            _view.SetElementOverrides(id, graphicSetting);
        }

        t.Commit();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set before any restore work, so a second Dispose does nothing even if the
        // first one failed.
        _disposed = true;

        if (_targets.Count == 0)
            return;

        using Transaction t = new(_doc, "Restore Highlight OGS");
        t.Start();

        foreach (ElementId id in _targets)
        {
            // An element with no saved entry is reset to default overrides instead of being left
            // highlighted.
            if (_backup.TryGetValue(id, out OverrideGraphicSettings? old))
                _view.SetElementOverrides(id, old);
            else
                _view.SetElementOverrides(id, new OverrideGraphicSettings());
        }

        t.Commit();
    }
}
