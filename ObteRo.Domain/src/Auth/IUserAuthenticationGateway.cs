using System.Threading;
using System.Threading.Tasks;

namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// 外部認証サービスによるサインイン・サインアウトを行うゲートウェイ
    /// </summary>
    public interface IUserAuthenticationGateway
    {
        /// <summary>
        /// サインインし、認証済みIDとライセンス情報を返します。
        /// </summary>
        Task<(AuthenticatedIdentityValueObject, LicenseCheckResultValueObject)> SignInAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// サインアウトします。
        /// </summary>
        Task SignOutAsync();

        /// <summary>
        /// 同意を記録します。記録できた場合は true。
        /// </summary>
        Task<bool> RecordAgreementAsync(CancellationToken cancellationToken = default);
    }
}
