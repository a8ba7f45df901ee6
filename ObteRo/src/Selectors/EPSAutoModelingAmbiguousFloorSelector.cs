/*
 * Lets the user settle which floor belongs to a level when more than one candidate floor matches
 * it. A dialog first explains the ambiguity. Then a single pick, limited by a selection filter
 * built from the candidate list, returns the chosen element. The UIDocument runs the interactive
 * pick, and the Document turns the picked reference back into an element.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.SelectFilter;
using ObteRo.Services.EPSAutoModeling;

namespace ObteRo.Selectors
{
    public sealed class EPSAutoModelingAmbiguousFloorSelector : IEpsAutoModelingAmbiguousFloorSelector
    {
        private readonly Document _document;
        private readonly UIDocument _uiDocument;

        public EPSAutoModelingAmbiguousFloorSelector(Document document, UIDocument uiDocument)
        {
            // Both Revit handles are checked once here, so SelectFloor can use them without
            // further null checks.
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _uiDocument = uiDocument ?? throw new ArgumentNullException(nameof(uiDocument));
        }

        public Floor SelectFloor(Level level, IReadOnlyList<Floor> candidateFloors)
        {
            ArgumentNullException.ThrowIfNull(level);
            ArgumentNullException.ThrowIfNull(candidateFloors);

            var selectionFilter = new EpsAutoModelingFloorSelectionFilter(candidateFloors);
            TaskDialog.Show(
                "床選択",
                $"レベル「{level.Name}」に対応する床を一意に決定できません。候補床の中から対象の床を選択してください。");

            var pickedRef = _uiDocument.Selection.PickObject(
                ObjectType.Element,
                selectionFilter,
                $"レベル「{level.Name}」に対応する床を選択してください。");

            // A pick that does not resolve to a Floor ends in an exception rather than a null, so
            // a successful return is always a Floor.
            if (_document.GetElement(pickedRef) is Floor floor)
            {
                return floor;
            }

            throw new InvalidOperationException($"レベル「{level.Name}」に対応する床を解決できませんでした。");
        }
    }
}
