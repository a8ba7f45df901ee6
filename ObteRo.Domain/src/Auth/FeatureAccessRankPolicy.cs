/*
 * Decides full access by rank through the shared command authorization check.
 */
namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// ランクごとの機能公開範囲を判定するポリシー
    /// </summary>
    public static class FeatureAccessRankPolicy
    {
        /// <summary>
        /// 全機能を利用できるランク（PremiumUser 以上）かを判定します。
        /// </summary>
        public static bool HasFullAccess(UserRank rank)
        {
            // The lowest rank in this pair is PremiumUser, so PremiumUser and Leader pass while
            // ルート and Contractor fail.
            return CommandAuthorizationDomainService.IsAuthorized(rank, UserRank.PremiumUser | UserRank.Leader);
        }
    }
}
