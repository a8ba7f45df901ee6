/*
 * Pairs a Revit group element id with a set of element ids.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ObteRo.Infrastructure.Face;

public record PreviewGroupInfo(ElementId GroupId, HashSet<ElementId> ElementIds);
