namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// 認証済みユーザー（セッション）を保持するリポジトリ
    /// </summary>
    public interface IAuthenticationSessionRepository
    {
        /// <summary>
        /// 現在の認証済みユーザーを取得します。未認証の場合は null。
        /// </summary>
        AuthenticatedUserEntity? GetCurrent();

        /// <summary>
        /// 現在の認証済みユーザーを設定します。
        /// </summary>
        void SetCurrent(AuthenticatedUserEntity user);

        /// <summary>
        /// 認証済みユーザーを破棄します。
        /// </summary>
        void Clear();
    }
}
