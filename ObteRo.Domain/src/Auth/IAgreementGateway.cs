using System.Threading;
using System.Threading.Tasks;

namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// 利用規約等への同意を記録するゲートウェイ
    /// </summary>
    public interface IAgreementGateway
    {
        /// <summary>
        /// 同意を記録します。記録できた場合は true。
        /// </summary>
        Task<bool> RecordAgreementAsync(string accessToken, CancellationToken cancellationToken = default);
    }
}
