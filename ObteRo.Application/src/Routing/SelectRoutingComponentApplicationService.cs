/*
 * Returns the routing component for the single element selected at run time by handing the call to
 * the repository, which the constructor requires to be non-null.
 */
using ObteRo.Domain.Routing;

namespace ObteRo.Application.Routing;

/// <summary>選択ルーティング部材取得ユースケース。</summary>
public class SelectRoutingComponentApplicationService
{
    private readonly IRoutingComponentRepository _routingComponentRepository;

    /// <summary>選択ルーティング部材取得ユースケースを初期化する。</summary>
    /// <param name="routingComponentRepository">ルーティング部材リポジトリ。</param>
    public SelectRoutingComponentApplicationService(IRoutingComponentRepository routingComponentRepository)
    {
        // A null repository fails here, at construction, rather than on the first selection.
        ArgumentNullException.ThrowIfNull(routingComponentRepository);
        _routingComponentRepository = routingComponentRepository;
    }

    /// <summary>実行時に選択した一要素からルーティング部材ドメインを生成して返す。</summary>
    /// <returns>選択された部材に対応するルーティングコンポーネント。非対応の場合は null。</returns>
    public IRoutingComponent? SelectRoutingComponent()
    {
        // A null result, meaning an unsupported selection, passes through unchanged for the caller
        // to handle.
        return _routingComponentRepository.SelectRoutingComponent();
    }
}
