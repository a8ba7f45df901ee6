/*
 * Collects the document's floor, ceiling and roof instances, leaving out their types, and turns
 * each one that has an axis-aligned bounding box into a ceiling value object. The categories
 * queried come from the kinds listed on the value object, mapped to Revit categories through a
 * fixed table.
 */
using CeilingValueObject = ObteRo.Domain.Ceiling.CeilingValueObject;
using CeilingCandidateElementKind = ObteRo.Domain.Ceiling.CeilingCandidateElementKind;
using RevitBuiltInCategory = Autodesk.Revit.DB.BuiltInCategory;
using RevitDocument = Autodesk.Revit.DB.Document;

namespace ObteRo.Infrastructure.Ceiling;

/// <summary>
/// 天井候補リポジトリ
/// </summary>
internal static class CeilingCandidateRepository
{
    /// <summary>天井候補としてみなすBuiltInCategoryとキンドの対応マップ</summary>
    private static readonly System.Collections.Generic.Dictionary<CeilingCandidateElementKind, RevitBuiltInCategory> CeilingCandidateCategoryMap = new()
    {
        [CeilingCandidateElementKind.FloorElement] = RevitBuiltInCategory.OST_Floors,
        [CeilingCandidateElementKind.CeilingElement] = RevitBuiltInCategory.OST_Ceilings,
        [CeilingCandidateElementKind.RoofElement] = RevitBuiltInCategory.OST_Roofs
    };

    /// <summary>
    /// 天井候補要素を取得します。
    /// </summary>
    public static System.Collections.Generic.List<CeilingValueObject> GetCandidates(RevitDocument document)
    {
        var ceilingCandidateCategories = new System.Collections.Generic.List<RevitBuiltInCategory>();
        ceilingCandidateCategories.AddRange(CeilingValueObject.CandidateKinds.Select(kind => CeilingCandidateCategoryMap[kind]));
        var result = new System.Collections.Generic.List<CeilingValueObject>();
        foreach (var element in new Autodesk.Revit.DB.FilteredElementCollector(document)
            .WherePasses(new Autodesk.Revit.DB.ElementMulticategoryFilter(ceilingCandidateCategories))
            .WhereElementIsNotElementType())
        {
            var axisAlignedBoundingBox = ObteRo.Infrastructure.Geometry.ElementBoundingBoxHelper.TryGetAxisAlignedBoundingBox(element);
            // Elements without a usable box are dropped silently, so the result can be shorter
            // than the number of matching elements.
            if (axisAlignedBoundingBox == null)
            {
                continue;
            }
            result.Add(new CeilingValueObject(axisAlignedBoundingBox));
        }
        return result;
    }
}
