using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Routing;

/// <summary>
/// 選択起点の座標と、判明済みの部材方向を保持するバリューオブジェクト。
/// </summary>
public sealed record EndPointSelectionValueObject
{
    /// <summary>選択起点の座標。</summary>
    public PositionValueObject Position { get; }

    /// <summary>
    /// 選択起点から確定している方向。未判明の場合は <see langword="null"/>。
    /// </summary>
    public DirectionValueObject? KnownDirection { get; }

    /// <summary>
    /// 座標と判明済み方向を指定して<see cref="EndPointSelectionValueObject"/>を初期化する。
    /// 方向は省略できる。
    /// </summary>
    /// <param name="position">選択起点の座標。</param>
    /// <param name="knownDirection">判明済みの方向。未判明の場合は <see langword="null"/>。</param>
    /// <exception cref="ArgumentNullException"><paramref name="position"/> が <see langword="null"/> の場合。</exception>
    public EndPointSelectionValueObject(PositionValueObject position, DirectionValueObject? knownDirection = null)
    {
        // Nullable annotations are not enforced at run time, so this check keeps Position non-null
        // for every instance.
        ArgumentNullException.ThrowIfNull(position);
        Position = position;
        // Null is stored without checks and means the direction is not yet known.
        KnownDirection = knownDirection;
    }
}
