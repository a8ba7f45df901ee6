/*
 * Sorts every level and uses the target level's place in that order to pick upper floor, middle
 * floor, or basement/first floor. A name whose first non-blank character is a B letter ends the
 * check early as basement/first floor. Otherwise the target is found by ElementId in a copy sorted
 * by elevation, and it is upper floor if it falls in a top band whose size grows with the level
 * count. Below that band, the digits in the name decide between first floor and middle floor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteRo.Domain.Level;

namespace ObteRo.Domain.Seismic
{
    /// <summary>
    /// 設置位置を「上層階」「中間階」「地下一階」の3分類で判定するドメインサービスです。
    /// Revit やレベル名取得口には依存しません。
    /// </summary>
    public sealed class InstallationLocationClassifierDomainService
    {
        /// <summary>
        /// 対象レベルと同一プロジェクトのレベル一覧から設置位置を判定します。
        /// </summary>
        /// <param name="targetLevel">判定対象レベル。</param>
        /// <param name="levels">標高・一致判定用の全レベル（Revit から抽出済みの <see cref="LevelEntity"/> 列）。</param>
        public InstallationLocationEnum Classify(
            LevelEntity targetLevel,
            IReadOnlyList<LevelEntity> levels)
        {
            ArgumentNullException.ThrowIfNull(targetLevel);
            ArgumentNullException.ThrowIfNull(levels);

            // An empty list throws even when the target's name starts with B, because this check
            // runs before the basement test.
            if (levels.Count == 0)
            {
                throw new InvalidOperationException("レベルが取得できませんでした。");
            }

            // 地下レベルは必ず「地下一階」として扱う（階数算出より優先）
            if (IsBasementPrefix(targetLevel.Name))
            {
                return InstallationLocationEnum.BasementOrFirstFloor;
            }

            // The sort works on a copy, so the caller's list keeps its order.
            var orderedLevels = levels.ToList();
            orderedLevels.Sort(CompareLevels);

            // The result is -1 when no level in the list has the target's ElementId; the index
            // guard below then skips the upper-floor case and only the name decides.
            var targetIndex = FindTargetIndex(targetLevel, orderedLevels);

            var upperFloorCount = GetUpperFloorCount(orderedLevels.Count);
            // For example, 8 levels give an upper count of 2 and a start of 6, so sorted indexes 6
            // and 7 are upper floor.
            var upperRangeStart = Math.Max(0, orderedLevels.Count - upperFloorCount);

            if (targetIndex >= upperRangeStart && targetIndex >= 0)
            {
                return InstallationLocationEnum.UpperFloor;
            }

            return IsFirstFloorName(targetLevel.Name)
                ? InstallationLocationEnum.BasementOrFirstFloor
                : InstallationLocationEnum.MiddleFloor;
        }

        /// <returns>上層と判定するためにレベル一覧（標高昇順）の末尾から数える段の数。</returns>
        private static int GetUpperFloorCount(int totalLevels)
        {
            // A count of zero cannot reach here because Classify throws first; a single level is
            // always its own upper floor.
            if (totalLevels <= 1)
            {
                return 1;
            }

            if (totalLevels <= 6)
            {
                // 1〜6段：末尾1段のみ上層
                return 1;
            }

            if (totalLevels <= 9)
            {
                // 7〜9段：末尾2段を上層
                return 2;
            }

            if (totalLevels <= 12)
            {
                // 10〜12段：末尾3段を上層
                return 3;
            }

            // 13段以上：末尾4段を上層
            return 4;
        }

        private static bool IsBasementPrefix(string levelName)
        {
            if (string.IsNullOrWhiteSpace(levelName))
            {
                return false;
            }

            var trimmed = levelName.TrimStart();
            if (trimmed.Length == 0)
            {
                return false;
            }

            // Half-width and full-width B in either case all match, so "B1" and any other name
            // starting with B count as basement.
            return trimmed[0] is 'B' or 'b' or 'Ｂ' or 'ｂ';
        }

        private static bool IsFirstFloorName(string levelName)
        {
            // "1F" gives "1" and counts as first floor, while "10F" gives "10" and "1-2F" gives
            // "12", which do not. A name with no digits gives an empty string and counts as middle
            // floor.
            var digits = ExtractDigits(levelName);
            return string.Equals(digits, "1", StringComparison.Ordinal);
        }

        private static string ExtractDigits(string levelName)
        {
            if (string.IsNullOrEmpty(levelName))
            {
                return string.Empty;
            }

            var sb = new System.Text.StringBuilder();
            foreach (var c in levelName)
            {
                if (char.IsDigit(c))
                {
                    var n = char.GetNumericValue(c);
                    // Full-width digits such as '１' count too; only whole values from 0 to 9 are
                    // appended, written as ASCII.
                    if (n is >= 0 and <= 9 && Math.Abs(n - Math.Floor(n)) < double.Epsilon)
                    {
                        sb.Append(((int)n).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }

            return sb.ToString();
        }

        private static int CompareLevels(LevelEntity left, LevelEntity right)
        {
            // Levels at equal elevation are ordered by ordinal name, so ties still sort the same
            // way each time.
            var elevationCompare = left.Elevation.CompareTo(right.Elevation);
            if (elevationCompare != 0)
            {
                return elevationCompare;
            }

            return string.Compare(left.Name, right.Name, StringComparison.Ordinal);
        }

        private static int FindTargetIndex(LevelEntity targetLevel, IReadOnlyList<LevelEntity> orderedLevels)
        {
            for (var index = 0; index < orderedLevels.Count; index++)
            {
                if (orderedLevels[index].ElementId.Equals(targetLevel.ElementId))
                {
                    return index;
                }
            }

            return -1;
        }
    }
}
