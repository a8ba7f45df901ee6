/*
 * Chooses a PB rating for a load and switches the load's PB family instance to the type named
 * after that rating. Ratings come from IPbTypeRatingsProvider per bus spec. The automatic rule
 * takes the smallest rating strictly above the load current and falls back to the largest.
 * ApplyPbType keeps a manual AF value when the load does not exceed it, builds the type name from
 * a bus-spec prefix, the rating and "AF", activates and assigns that type, and writes the chosen
 * rating back to the load. GetMaxRating and SelectRating expose the rating lookups without
 * touching the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class PbTypeApplyService : IPbTypeApplyService
    {
        private readonly Document _doc;
        private readonly IPbTypeRatingsProvider _ratingsProvider;

        // PBファミリタイプ名の接頭辞
        private const string EbdPbTypeNamePrefix = "PXE 3P "; // E-bus用
        private const string SstPbTypeNamePrefix = "PIS 3P MCCB "; //SST用

        public PbTypeApplyService(Document doc, IPbTypeRatingsProvider ratingsProvider)
        {
            _doc = doc;
            _ratingsProvider = ratingsProvider;
        }

        public void ApplyPbType(LoadModel load)
        {
            if (load == null) return;

            double loadCurrent = load.LoadCurrent;
            // A current that is zero, negative or NaN leaves the type and the stored rating
            // untouched.
            if (loadCurrent <= 0 || double.IsNaN(loadCurrent)) return;

            string? busSpec = load.TerminalPart?.BusSpec;

            // 定格リストを取得し昇順で扱う
            var ratingsSorted = new List<double>(_ratingsProvider.GetRatings(busSpec).OrderBy(r => r));
            if (ratingsSorted.Count == 0) throw new InvalidOperationException("PB定格リストが空です。");

            // 使用する定格を決定
            double selectedRating;
            var manualAf = load.PbCapacityAf; // 現在手動設定されているAF（未設定は NaN）
            // Automatic selection applies when no manual AF is set or the current exceeds it; e.g.
            // with ratings 100, 225 and 400, a current of 150 gives 225, a current of exactly 225
            // gives 400 because the comparison is strict, and 500 falls back to 400.
            if (double.IsNaN(manualAf) || loadCurrent > manualAf)
            {
                // 自動選択（手動未設定、または負荷が手動値を超える場合）
                selectedRating = (ratingsSorted.Cast<double?>()
                                  .Where(r => r > loadCurrent)
                                  .FirstOrDefault())
                                 ?? ratingsSorted[ratingsSorted.Count - 1];
            }
            else if (ratingsSorted.Contains(manualAf))
            {
                // 手動設定値が定格リスト内なのでそのまま使用
                selectedRating = manualAf;
            }
            else
            {
                // A manual value that covers the current but is absent from the list throws
                // instead of being rounded to a listed rating.
                throw new InvalidOperationException($"指定された分岐容量 {manualAf}AF は定格リストに存在しません。");
            }

            // ロードインスタンスの取得
            if (!(_doc.GetElement(load.ElementId) is FamilyInstance fi))
                return;

            // ターゲットタイプ名の生成（接頭辞＋定格＋"AF"）
            var pbTypeNamePrefix = GetPbTypeNamePrefix(load.TerminalPart?.BusSpec);
            // E.g. the SST prefix with a rating of 225 gives "PIS 3P MCCB 225AF".
            var targetTypeName = $"{pbTypeNamePrefix}{selectedRating}AF";

            // PBファミリのタイプを取得して有効化
            var pbType = fi.Symbol.Family.GetFamilySymbolIds()
                          .Select(id => _doc.GetElement(id) as FamilySymbol)
                          .FirstOrDefault(s => s is not null && s.Name.Equals(targetTypeName, StringComparison.OrdinalIgnoreCase))
                          ?? throw new InvalidOperationException("PBタイプが見つかりません: " + targetTypeName);

            // The name is matched case-insensitively among types of the instance's own family, and
            // an inactive type is activated before it is assigned.
            if (!pbType.IsActive) pbType.Activate();

            // タイプ変更の実施
            if (fi.GetTypeId() != pbType.Id)
            {
                fi.ChangeTypeId(pbType.Id);
            }

            // 選択した定格をセット（手動時は手動値が設定される）
            load.SetPbCapacityAf(selectedRating);
        }

        /// <summary>
        /// Returns the largest rating without sorting; busSpec is passed straight to the provider.
        /// </summary>
        public double GetMaxRating(string busSpec = null)
        {
            var ratings = new List<double>(_ratingsProvider.GetRatings(busSpec));
            if (ratings.Count == 0) throw new InvalidOperationException("PB定格リストが空です。");
            return ratings.Max();
        }

        /// <summary>
        /// Uses the same rule as the automatic branch of ApplyPbType, but ignores any manual AF and
        /// does not change the document.
        /// </summary>
        public double SelectRating(double loadCurrent, string busSpec = null)
        {
            var ratingsSorted = new List<double>(_ratingsProvider.GetRatings(busSpec).OrderBy(r => r));
            if (ratingsSorted.Count == 0) throw new InvalidOperationException("PB定格リストが空です。");

            var last = ratingsSorted[ratingsSorted.Count - 1];
            return ratingsSorted.Cast<double?>().Where(r => r > loadCurrent).FirstOrDefault() ?? last;
        }
        private string GetPbTypeNamePrefix(string busSpec)
        {
            // Any bus spec that BusSpecHelper does not classify as SST gets the E-bus prefix.
            if (BusSpecHelper.IsSst(busSpec)) return SstPbTypeNamePrefix;
            return EbdPbTypeNamePrefix; //EBDだけでなくCV3Cも
        }
    }
}
