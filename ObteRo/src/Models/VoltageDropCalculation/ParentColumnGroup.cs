/*
 * Groups a header and an id with the element ids of the columns beneath them.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace ObteRo.Models.VoltageDropCalculation
{
    public class ParentColumnGroup
    {
        public ParentColumnGroup(string groupHeader, string groupId, List<ElementId> children)
        {
            GroupHeader = groupHeader;
            GroupId = groupId;
            // A null list becomes an empty one, so Children is non-null after construction; a
            // given list is kept as the same reference.
            Children = children ?? new List<ElementId>();
        }

        public string GroupHeader { get; set; }
        public string GroupId { get; set; }
        public List<ElementId> Children { get; set; }
    }
}
