using ObteRo.Domain.Auth;

namespace ObteRo.Application.Auth;

/// <summary>
/// 同意画面向けの利用規約・個人情報保護方針 URL 取得アプリケーションサービス。
/// </summary>
public class AgreementUrlsApplicationService
{
    private readonly IAgreementUrlsGateway _agreementUrlsGateway;

    /// <summary>
    /// <see cref="AgreementUrlsApplicationService"/> インスタンスを生成する。
    /// </summary>
    /// <param name="agreementUrlsGateway">同意 URL 取得の外部ゲートウェイ。</param>
    public AgreementUrlsApplicationService(IAgreementUrlsGateway agreementUrlsGateway)
    {
        // Unlike the other services, a null gateway is not rejected here and only fails when
        // GetAgreementUrlsAsync is called.
        _agreementUrlsGateway = agreementUrlsGateway;
    }

    /// <summary>
    /// 利用規約 URL と個人情報保護方針 URL を取得する。
    /// </summary>
    /// <param name="cancellationToken">キャンセル通知に使うトークン。</param>
    /// <returns>取得した同意 URL 一式。</returns>
    public Task<AgreementUrlsResultValueObject> GetAgreementUrlsAsync(CancellationToken cancellationToken = default)
    {
        return _agreementUrlsGateway.GetAgreementUrlsAsync(cancellationToken);
    }
}
