using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;

namespace ObteRo.Infrastructure.Family;

/// <summary>
/// <see cref="ElementIdValueObject"/> から Revit ファミリ・タイプ名を解決する（Infrastructure のみ Revit に依存する）。
/// </summary>
public static class RevitElementNameResolver
{
   /// <summary>
   /// <see cref="ElementIdValueObject"/> を経由してファミリ名とタイプ名を取得する。
   /// </summary>
   /// <param name="document">Revit ドキュメント</param>
   /// <param name="elementId">ElementId</param>
   /// <param name="familyName">ファミリ名</param>
   /// <param name="typeName">タイプ名</param>
   /// <returns>ファミリ名またはタイプ名が取得できなかった場合は false</returns>
   public static bool TryResolveFamilyAndTypeName(Document document, ElementIdValueObject elementId, out string familyName, out string typeName)
   {
      ArgumentNullException.ThrowIfNull(elementId);
      // The ElementId is rebuilt from the raw value, so a stale or unknown id simply resolves to
      // false.
      return TryResolveFamilyAndTypeName(document, new ElementId(elementId.Value), out familyName, out typeName);
   }

   /// <summary>
   /// Revit <see cref="ElementId"/> を経由してファミリ名とタイプ名を取得する。
   /// </summary>
   /// <param name="document">Revit ドキュメント</param>
   /// <param name="elementId">Revit ElementId</param>
   /// <param name="familyName">ファミリ名。取得できなかった場合は空文字列</param>
   /// <param name="typeName">タイプ名。取得できなかった場合は空文字列</param>
   /// <returns>ファミリ名またはタイプ名が取得できなかった場合は false</returns>
   public static bool TryResolveFamilyAndTypeName(Document document, ElementId elementId, out string familyName, out string typeName)
   {
      ArgumentNullException.ThrowIfNull(document);
      ArgumentNullException.ThrowIfNull(elementId);
      // Both names are set to empty first, so the out values are defined on every false return.
      familyName = string.Empty;
      typeName = string.Empty;

      // Only FamilyInstance elements resolve; system elements and type elements return false even
      // if they have names.
      if (document.GetElement(elementId) is not FamilyInstance familyInstance)
      {
         return false;
      }

      familyName = familyInstance.Symbol.Family.Name;
      typeName = familyInstance.Symbol.Name;
      return true;
   }
}
