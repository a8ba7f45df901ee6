using Autodesk.Revit.DB;
using ObteRo.Domain.Circuit;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.StructuralComponent;
using System.Globalization;

namespace ObteRo.Infrastructure.Family;

/// <summary>
/// 規格簿から取得した属性値をもとに FamilySymbol を動的に探索・ロードするためのユーティリティクラス
/// </summary>
public static class FamilySymbolLoader
{
   /// <summary>
   /// 探索対象とする構成部材モデル
   /// </summary>
   private static readonly ComponentModel[] _targetModels =
   {
       ComponentModel.EBD, ComponentModel.SST, ComponentModel.SHV,
       ComponentModel.D_400BBW,
       ComponentModel.D_600BBW,
       ComponentModel.D_400BBL,
       ComponentModel.D_600BBL
   };

   /// <summary>
   /// 属性群をキーにした FamilySymbol キャッシュ
   /// </summary>
   private static readonly Dictionary<
      (ComponentModel model, ComponentType type, ComponentShape shape,
       string? wiringSystem, string? material, string? ratedCurrent, string? ratedVoltage),
      FamilySymbol?> _familySymbolCache = new();

   /// <summary>
   /// 指定された属性群に一致する FamilySymbol を検索し取得する。<br/>
   /// 本工具が扱う <c>ComponentModel</c>（<c>_targetModels</c>）に該当しない属性のときは <c>null</c>。
   /// </summary>
   /// <param name="document">Revit ドキュメント</param>
   /// <param name="model">構成部材モデル</param>
   /// <param name="type">構成部材の種類</param>
   /// <param name="shape">断面寸法の特定形</param>
   /// <param name="wiringSystem">配線方式（省略時はスキップ）</param>
   /// <param name="material">使用する母材の選択結果（省略時はスキップ）</param>
   /// <param name="ratedCurrent">定格電流（省略時はスキップ）</param>
   /// <param name="ratedVoltage">定格電圧（省略時はスキップ）</param>
   /// <returns>一致する FamilySymbol、見つからない場合は null</returns>
   public static FamilySymbol? GetFamilySymbol(
      Document document,
      ComponentModel model,
      ComponentType type,
      ComponentShape shape,
      WiringSystemValueObject? wiringSystem,
      MaterialValueObject? material,
      RatedCurrentValueObject? ratedCurrent,
      RatedVoltageValueObject? ratedVoltage = null)
   {
      ArgumentNullException.ThrowIfNull(document);

      // Models outside _targetModels return null before any search, so nothing is cached or
      // activated for them.
      if (Array.IndexOf(_targetModels, model) == -1)
      {
         return null;
      }

      FamilySymbol? symbol = GetFamilySymbolByParameters(
          document, model, type, shape, wiringSystem, material, ratedCurrent, ratedVoltage);

      // シンボルが見つかり、かつ有効であっても、アクティブでない場合があるため activate する
      if (symbol is not null && !symbol.IsActive)
      {
         // A symbol must be activated before instances can be placed from it; Regenerate makes
         // that activation take effect in this same transaction.
         symbol.Activate();
         document.Regenerate();
      }

      return symbol;
   }

   /// <summary>
   /// 指定された属性群に一致する FamilySymbol をキャッシュを利用して取得する。
   /// キャッシュがない、または無効な場合はドキュメント内から検索を行いキャッシュに登録する。
   /// </summary>
   /// <param name="document">Revit Document</param>
   /// <param name="model">型式番号</param>
   /// <param name="type">構成部材の種類</param>
   /// <param name="shape">断面寸法の特定形</param>
   /// <param name="wiringSystem">配線方式（nullの場合はスキップ）</param>
   /// <param name="material">使用する母材の選択結果（nullの場合はスキップ）</param>
   /// <param name="ratedCurrent">定格電流（nullの場合はスキップ）</param>
   /// <param name="ratedVoltage">定格電圧（nullの場合はスキップ）</param>
   /// <returns>一致した FamilySymbol、見つからない場合は null</returns>
   private static FamilySymbol? GetFamilySymbolByParameters(
       Document document,
       ComponentModel model,
       ComponentType type,
       ComponentShape shape,
       WiringSystemValueObject? wiringSystem,
       MaterialValueObject? material,
       RatedCurrentValueObject? ratedCurrent,
       RatedVoltageValueObject? ratedVoltage)
   {
      // Rated voltage is formatted with the invariant culture so the key does not change with the
      // locale; the other values use the default ToString.
      var key = (model, type, shape, wiringSystem?.Value.ToString(), material?.Value.ToString(), ratedCurrent?.Value.ToString(), ratedVoltage?.Value.ToString(CultureInfo.InvariantCulture));

      // A cached symbol is reused only while it is still valid in this document's model; deleted
      // or reloaded types, and types of another open document, fall through to a fresh search.
      if (_familySymbolCache.TryGetValue(key, out var cachedSymbol) && 
          cachedSymbol is not null && 
          cachedSymbol.IsValidObject &&
          cachedSymbol.Document.Equals(document))
      {
         return cachedSymbol;
      }

      // The first match in collector order wins; if several symbols match, which one is returned
      // depends on that order.
      FamilySymbol? foundSymbol = new FilteredElementCollector(document)
          .OfClass(typeof(FamilySymbol))
          .Cast<FamilySymbol>()
          .FirstOrDefault(fs =>
              MatchesModel(fs, model) &&
              MatchesType(fs, model, type, shape) &&
              MatchesShape(fs, model, shape) &&
              MatchesWiringSystem(fs, wiringSystem) &&
              MatchesMaterial(fs, material) &&
              MatchesRatedCurrent(fs, ratedCurrent) &&
              MatchesRatedVoltage(fs, ratedVoltage));

      // Misses are not cached, so a family loaded later can still be found on the next call.
      if (foundSymbol is not null)
      {
         _familySymbolCache[key] = foundSymbol;
      }

      return foundSymbol;
   }

   /// <summary>
   /// FamilySymbol が指定されたモデルと一致するかをチェックする
   /// </summary>
   /// <param name="symbol">検査対象の FamilySymbol</param>
   /// <param name="model">探索したい ComponentModel</param>
   /// <returns>モデルが一致する場合は true</returns>
   private static bool MatchesModel(FamilySymbol symbol, ComponentModel model)
   {
      return ComponentModelReader.GetComponentModelFromFamilySymbol(symbol) == model;
   }

   /// <summary>
   /// FamilySymbol が指定されたタイプと一致するかをチェックする
   /// </summary>
   /// <param name="symbol">検査対象の FamilySymbol</param>
   /// <param name="model">探索したい ComponentModel</param>
   /// <param name="type">探索したい ComponentType</param>
   /// <param name="shape">探索したい ComponentShape</param>
   /// <returns>タイプが一致する場合は true</returns>
   private static bool MatchesType(FamilySymbol symbol, ComponentModel model, ComponentType type, ComponentShape shape)
   {
      var symbolType = ComponentTypeReader.GetComponentTypeFromFamilySymbol(symbol);

      // 共通条件
      if (symbolType == type)
      {
         return true;
      }

      // Only these horizontal rectangular shapes allow Coupling1 to fall back to a Straight
      // symbol.
      bool isRectangularOnHorizontal = shape is
                                      ComponentShape.LONG_SIDE_WIDTH_400 or
                                      ComponentShape.LONG_SIDE_WIDTH_600 or
                                      ComponentShape.SIZE_310_340;
      // 特殊条件1: 規格簿の「連結部材(1)」(Coupling1) は「直線部材」(Straight) で作成されている場合があるため、フォールバックする
      if (type == ComponentType.Coupling1 &&
         isRectangularOnHorizontal &&
         symbolType == ComponentType.Straight)
      {
         return true;
      }

      // 特殊条件2: 規格簿上で唯一「直線部材」として提供されている
      // 電気実務講習会テキストP.4-119、P.4-120
      // 裏表5本の配管が通過する特殊な直線部材
      if (model == ComponentModel.DoubleSidedFivePipe)
      {
         if (type == ComponentType.Coupling1 || type == ComponentType.Coupling2)
         {
            if (symbolType == ComponentType.SpecialStraight)
            {
               return true;
            }
         }
      }

      return false;
   }

   /// <summary>
   /// FamilySymbol が指定された形状と一致するかをチェックする
   /// </summary>
   /// <param name="symbol">検査対象の FamilySymbol</param>
   /// <param name="model">探索したい ComponentModel</param>
   /// <param name="shape">探索したい ComponentShape</param>
   /// <returns>形状が一致する場合は true</returns>
   private static bool MatchesShape(FamilySymbol symbol, ComponentModel model, ComponentShape shape)
   {
      var symbolShape = ComponentShapeReader.GetComponentShapeFromFamilySymbol(symbol);

      // 共通条件
      if (symbolShape == shape)
      {
         return true;
      }

      // テキストの表記から、「基準面は鉛直〜前」である400mm以上の部材に限定して「基準面は鉛直」の意味となる１文字を補填する
      if (model == ComponentModel.DoubleSidedFivePipe)
      {
         // For DoubleSidedFivePipe, the plain and VIEW_ height-400/600 shapes are treated as the
         // same in both directions.
         if (shape == ComponentShape.LONG_SIDE_HEIGH_400 && symbolShape == ComponentShape.VIEW_LONG_SIDE_HEIGH_400)
         {
            return true;
         }
         if (shape == ComponentShape.LONG_SIDE_HEIGH_600 && symbolShape == ComponentShape.VIEW_LONG_SIDE_HEIGH_600)
         {
            return true;
         }
         if (shape == ComponentShape.VIEW_LONG_SIDE_HEIGH_400 && symbolShape == ComponentShape.LONG_SIDE_HEIGH_400)
         {
            return true;
         }
         if (shape == ComponentShape.VIEW_LONG_SIDE_HEIGH_600 && symbolShape == ComponentShape.LONG_SIDE_HEIGH_600)
         {
            return true;
         }
      }

      return false;
   }

   /// <summary>
   /// FamilySymbol が指定された配線方式と一致するかをチェックする
   /// </summary>
   /// <param name="symbol">検査対象の FamilySymbol</param>
   /// <param name="wiringSystem">探索したい WiringSystem</param>
   /// <returns>配線方式が一致、または nullの場合は true</returns>
   private static bool MatchesWiringSystem(FamilySymbol symbol, WiringSystemValueObject? wiringSystem)
   {
      if (wiringSystem is null)
      {
         return true;
      }

      var symbolWs = WiringSystemReader.GetWiringSystemFromFamilySymbol(symbol);
      // When a wiring system is requested, a symbol that has no such value is rejected rather than
      // treated as a wildcard.
      if (symbolWs is null)
      {
         return false;
      }

      return symbolWs.Value == wiringSystem.Value;
   }

   /// <summary>
   /// FamilySymbol が指定された材料と一致するかをチェックする
   /// </summary>
   /// <param name="symbol">検査対象の FamilySymbol</param>
   /// <param name="material">探索したい Material</param>
   /// <returns>材料が一致、または nullの場合は true</returns>
   private static bool MatchesMaterial(FamilySymbol symbol, MaterialValueObject? material)
   {
      if (material is null)
      {
         return true;
      }

      var symbolMat = BusductMaterialReader.GetMaterialFromFamilySymbol(symbol);
      if (symbolMat is null)
      {
         return false;
      }

      return symbolMat.Value == material.Value;
   }

   /// <summary>
   /// FamilySymbol が指定された定格電流と一致するかをチェックする
   /// </summary>
   /// <param name="symbol">検査対象の FamilySymbol</param>
   /// <param name="ratedCurrent">探索したい RatedCurrent</param>
   /// <returns>定格電流が一致、または nullの場合は true</returns>
   private static bool MatchesRatedCurrent(FamilySymbol symbol, RatedCurrentValueObject? ratedCurrent)
   {
      if (ratedCurrent is null)
      {
         return true;
      }

      var symbolRc = RatedCurrentReader.GetRatedCurrentFromFamilySymbol(symbol);
      if (symbolRc is null)
      {
         return false;
      }

      return symbolRc.Value == ratedCurrent.Value;
   }

   /// <summary>
   /// FamilySymbol が指定された定格電圧と一致するかをチェックする。
   /// </summary>
   /// <param name="symbol">検査対象の FamilySymbol</param>
   /// <param name="ratedVoltage">探索したい RatedVoltage</param>
   /// <returns>定格電圧が一致、または null の場合は true</returns>
   private static bool MatchesRatedVoltage(FamilySymbol symbol, RatedVoltageValueObject? ratedVoltage)
   {
      if (ratedVoltage is null)
      {
         return true;
      }

      var symbolRatedVoltage = RatedVoltageReader.GetRatedVoltageFromFamilySymbol(symbol);
      // Unlike the other attributes, voltage matching, including a missing symbol value, is left
      // entirely to the domain service.
      return CircuitLayoutRatedVoltageSelectionDomainService.MatchesFamilyTypeRatedVoltage(
         symbolRatedVoltage,
         ratedVoltage);
   }
}
