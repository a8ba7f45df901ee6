/*
 * The result of resolving a pick: an axis or an error, plus optional element IDs.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ObteRo.Commands;

internal readonly record struct RotationAxisResolution(Line? Axis, string? ErrorMessage, ICollection<ElementId>? ElementIds = null);
