// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API).
// The callers import these namespaces but use none of their types; each holds one internal marker
// so that the namespace exists.
namespace Autodesk.Revit.DB.Mechanical
{
    internal static class NamespaceMarker { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    internal static class NamespaceMarker { }
}
