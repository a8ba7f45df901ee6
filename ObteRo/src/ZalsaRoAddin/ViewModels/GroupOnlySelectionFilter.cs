using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Selection;

namespace ZalsaRoAddin.ViewModels;

/// <summary>
/// Model 그룹, 즉 Imported된 Level 그룹 2개만 선택 가능
/// </summary>
sealed class GroupOnlySelectionFilter : ISelectionFilter
{
    private readonly ElementId _shortGroupId;
    private readonly ElementId _longGroupId;
    /// <summary>
    /// A null or invalid second id restricts picking to the first group alone.
    /// </summary>
    public GroupOnlySelectionFilter(ElementId groupShortId, ElementId groupLongId)
    {
        _shortGroupId = groupShortId;
        _longGroupId = groupLongId;
    }
    public bool AllowElement(Element elem)
    {
        var g = elem as Group;
        if (g == null) return false;

        // 1) Model(단축) 그룹만 허용
        if (g.Id == _shortGroupId) return true;

        // 2) 두 번째 그룹이 유효하면 함께 허용
        if (_longGroupId != null && _longGroupId != ElementId.InvalidElementId && g.Id == _longGroupId) return true;

        return false;
    }
    /// <summary>
    /// Returning false blocks picking faces, edges or points, so only whole groups are selectable.
    /// </summary>
    public bool AllowReference(Reference reference, XYZ position) => false;
}
