namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// コマンドの実行権限を判定するドメインサービス
    /// </summary>
    public static class CommandAuthorizationDomainService
    {
        /// <summary>
        /// 現在のランクが必要ランク以上かを判定します。
        /// 必要ランクが「|」で複数指定されている場合は、そのうち最も低いランク以上であれば実行できます。
        /// </summary>
        /// <param name="currentRank">利用者のランク</param>
        /// <param name="requiredRank">コマンドに必要なランク</param>
        /// <returns>実行可能なら true</returns>
        public static bool IsAuthorized(UserRank currentRank, UserRank requiredRank)
        {
            // A value that is not a single defined rank (0 or a combination) never passes, and
            // neither does an empty requirement.
            if (!Enum.IsDefined(currentRank) || requiredRank == 0)
            {
                return false;
            }

            return currentRank >= GetLowestRank(requiredRank);
        }

        /// <summary>
        /// ランクの表示名を返します。複数指定の場合は最も低いランクの名前を返します。
        /// </summary>
        public static string ToDisplayName(UserRank rank)
        {
            return rank == 0 ? string.Empty : GetLowestRank(rank).ToString();
        }

        private static UserRank GetLowestRank(UserRank rank)
        {
            // The lowest set bit, e.g. PremiumUser | Leader gives PremiumUser.
            return rank & (UserRank)(-(int)rank);
        }
    }
}
