/*
 * Returns a single placement path value object for each selected busduct id.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public interface ISupportPlacementPathRepository
{
    // 選択した自在ダクトから路線を起点に配置対象コンポーネントのパスを取得する
    SupportPlacementPathValueObject GetSupportPlacementPath(ElementIdValueObject selectedBusductId);
}
