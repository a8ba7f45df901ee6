/*
 * Picks, in one linear scan, the level with the lowest elevation at or above the given height, or
 * null when no level qualifies.
 */
namespace ObteRo.Domain.Level;

/// <summary>
/// 天井ルート生成で配線経路に使用するレベルを探索するドメインサービス
/// </summary>
public sealed class CeilingLevelFinderDomainService
{
    /// <summary>
    /// 電線管の始端高さより天井の高さが等しい、または高いレベルのうち、最も天井高さが低いレベルを返却する。
    /// </summary>
    /// <param name="busductZ">母線ダクトの始端高さ</param>
    /// <param name="levels">探索対象のレベルリスト</param>
    /// <returns>条件に合致するレベル、合致しない場合は null</returns>
    public LevelEntity? FindCeilingLevel(double busductZ, IReadOnlyList<LevelEntity> levels)
    {
        ArgumentNullException.ThrowIfNull(levels);

        LevelEntity? resultLevel = null;

        foreach (var level in levels)
        {
            // With elevations 3.0, 6.0 and 9.0 and busductZ 4.5, the result is 6.0; an exact match
            // also qualifies.
            if (level.Elevation >= busductZ)
            {
                // On a tie, the earlier level in the list is kept.
                if (resultLevel == null || level.Elevation < resultLevel.Elevation)
                {
                    resultLevel = level;
                }
            }
        }

        return resultLevel;
    }
}
