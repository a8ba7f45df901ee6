using System.Threading;
using System.Threading.Tasks;

namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// ライセンス情報を取得するゲートウェイ
    /// </summary>
    public interface ILicenseGateway
    {
        /// <summary>
        /// ライセンス情報を取得します。取得できない場合は null。
        /// </summary>
        Task<LicenseCheckResultValueObject?> GetLicenseAsync(string accessToken, CancellationToken cancellationToken = default);
    }
}
