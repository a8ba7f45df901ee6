/*
 * Keeps the agreement URL result in one static field, so a value set once is reused by every
 * caller for the rest of the process. Get returns null until Set is first called, and the class
 * offers no way to clear the value.
 */
namespace ObteRo.Infrastructure.Auth
{
    /// <summary>
    /// 利用規約・プライバシーポリシーURLのプロセス内キャッシュ
    /// </summary>
    /// <remarks>
    /// Revit.exeの実行中（=Add-inアセンブリがロードされている間）、値を保持し続ける。
    /// アプリケーション再起動（Add-inの再ロード）でのみクリアされる。
    /// </remarks>
    internal static class AgreementUrlsCache
    {
        private static Domain.Auth.AgreementUrlsResultValueObject? _cached;

        public static Domain.Auth.AgreementUrlsResultValueObject? Get()
        {
            return _cached;
        }

        public static void Set(Domain.Auth.AgreementUrlsResultValueObject result)
        {
            _cached = result;
        }
    }
}
