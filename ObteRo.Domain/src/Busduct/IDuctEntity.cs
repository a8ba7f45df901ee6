using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// ダクト部材（バスダクト、DED）の共通インターフェース。
/// </summary>
public interface IDuctEntity : IRoutingComponent
{
    /// <summary>
    /// ダクトの進行方向を取得します。
    /// </summary>
    DirectionValueObject GetAxisDirection();
}
