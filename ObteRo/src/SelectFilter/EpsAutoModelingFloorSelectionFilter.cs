/*
 * Limits element picking to floors from a candidate list given at construction; references are
 * always allowed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ObteRo.SelectFilter
{
    /// <summary>
    /// EPS床モデリング用のFloor選択フィルター
    /// </summary>
    internal sealed class EpsAutoModelingFloorSelectionFilter : ISelectionFilter
    {
        private readonly HashSet<long> _candidateFloorIds;

        public EpsAutoModelingFloorSelectionFilter(IEnumerable<Floor> candidateFloors)
        {
            ArgumentNullException.ThrowIfNull(candidateFloors);
            // Ids are stored as long values in a set, so each check is a lookup; an empty list
            // leaves nothing selectable, and a null one throws.
            _candidateFloorIds = new HashSet<long>(
                candidateFloors.Select(floor => floor.Id.Value));
        }

        public bool AllowElement(Element elem)
        {
            return elem is Floor && _candidateFloorIds.Contains(elem.Id.Value);
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return true;
        }
    }
}
