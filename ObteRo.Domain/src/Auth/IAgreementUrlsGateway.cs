using System.Threading;
using System.Threading.Tasks;

namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// 利用規約・プライバシーポリシー等のURLを取得するゲートウェイ
    /// </summary>
    public interface IAgreementUrlsGateway
    {
        /// <summary>
        /// URLを取得します。取得できない場合は null。
        /// </summary>
        Task<AgreementUrlsResultValueObject?> GetAgreementUrlsAsync(CancellationToken cancellationToken = default);
    }
}
