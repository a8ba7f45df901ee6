/*
 * Holds the most recently set access token in a static field for the process. Get returns null
 * until Set is first called, and each Set replaces the earlier token.
 */
namespace ObteRo.Infrastructure.Auth
{
    /// <summary>
    /// 最後に取得したアクセストークンのプロセス内キャッシュ
    /// </summary>
    internal static class LastAccessTokenCache
    {
        private static string? _accessToken;

        public static void Set(string accessToken)
        {
            _accessToken = accessToken;
        }

        public static string? Get()
        {
            return _accessToken;
        }
    }
}
