/*
 * Holds the fixed context of a support placement or move: the target horizontal steel's ID, the
 * operation type, its direction vector, position and bounding box, and the boxes of the components
 * it currently supports. The constructor rejects nulls, an empty supported-box list, and any
 * operation type other than Hanger or SeismicCeiling. HorizontalDirection is recomputed from the
 * vector on every read, using a 1e-9 tolerance. A vector such as (-0.5, 0.5) or (0, -1) gives Type
 * A, while (1, 0), (0, 1) or a near-zero vector gives Type C. Equality uses ElementId only.
 */
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// 支持材配置・移動操作の文脈を表す基底ドメインエンティティです。
/// 操作種別・横長スチールの配置方向・位置・現在支持している部材情報を保持します。
/// </summary>
public abstract class SupportOperationContextEntity : IEquatable<SupportOperationContextEntity>
{
    //==================================================
    // プロパティ
    //==================================================

    /// <summary>
    /// 対象の横長スチール（構成部材）の要素ID を取得します。
    /// </summary>
    public ElementIdValueObject ElementId { get; }

    /// <summary>
    /// 操作の種別（吊り下げ・地震天井）を取得します。
    /// </summary>
    public SupportOperationTargetTypeEnum OperationType { get; }

    /// <summary>
    /// 横長スチールの配置方向を取得します（鉛直・水平）。
    /// </summary>
    public DirectionValueObject HorizontalSteelDirection { get; }

    /// <summary>
    /// 横長スチールの配置方向の種別（Type A: 右方向から左方向、Type C: 通常方向）を取得します。
    /// </summary>
    public SupportHorizontalDirectionEnum HorizontalDirection =>
        HorizontalSteelDirection.X < -1e-9
        || (Math.Abs(HorizontalSteelDirection.X) <= 1e-9 && HorizontalSteelDirection.Y < -1e-9)
            ? SupportHorizontalDirectionEnum.Type_A_右方向から左方向
            : SupportHorizontalDirectionEnum.Type_C_通常方向;

    /// <summary>
    /// 横長スチールの位置座標を取得します。
    /// </summary>
    public PositionValueObject Position { get; }

    /// <summary>
    /// 横長スチールのバウンディングボックスを取得します。
    /// </summary>
    public AxisAlignedBoundingBoxValueObject HorizontalSteelBoundingBox { get; }

    /// <summary>
    /// 現在支持している構成部材のバウンディングボックス一覧を取得します。
    /// </summary>
    public IReadOnlyList<AxisAlignedBoundingBoxValueObject> CurrentSupportedComponentBoundingBoxes { get; }

    //==================================================
    // コンストラクタ
    //==================================================

    /// <summary>
    /// 支持材操作文脈エンティティを初期化します。
    /// </summary>
    /// <param name="elementId">対象の横長スチール要素ID。</param>
    /// <param name="operationType">操作の種別。</param>
    /// <param name="horizontalSteelDirection">横長スチールの配置方向。</param>
    /// <param name="position">横長スチールの位置座標。</param>
    /// <param name="horizontalSteelBoundingBox">横長スチールのバウンディングボックス。</param>
    /// <param name="currentSupportedComponentBoundingBoxes">現在支持しているバウンディングボックス一覧。</param>
    protected SupportOperationContextEntity(
        ElementIdValueObject elementId,
        SupportOperationTargetTypeEnum operationType,
        DirectionValueObject horizontalSteelDirection,
        PositionValueObject position,
        AxisAlignedBoundingBoxValueObject horizontalSteelBoundingBox,
        IReadOnlyList<AxisAlignedBoundingBoxValueObject> currentSupportedComponentBoundingBoxes)
    {
        // Every reference argument is required; operationType is a value type and is checked
        // separately below.
        ArgumentNullException.ThrowIfNull(elementId);
        ArgumentNullException.ThrowIfNull(horizontalSteelDirection);
        ArgumentNullException.ThrowIfNull(position);
        ArgumentNullException.ThrowIfNull(horizontalSteelBoundingBox);
        ArgumentNullException.ThrowIfNull(currentSupportedComponentBoundingBoxes);
        // Because an empty list is rejected, users of an instance can rely on at least one
        // supported box.
        if (currentSupportedComponentBoundingBoxes.Count == 0)
        {
            throw new ArgumentException(
                "現在支持している構成部材のバウンディングボックスが1件以上必要です。",
                nameof(currentSupportedComponentBoundingBoxes));
        }
        // Only Hanger and SeismicCeiling pass. Any other value, including integers cast to the
        // enum, throws ArgumentException naming the value.
        if (operationType != SupportOperationTargetTypeEnum.Hanger &&
            operationType != SupportOperationTargetTypeEnum.SeismicCeiling)
        {
            throw new ArgumentException(
                $"支持材操作の対象外の操作種別です。OperationType={operationType}",
                nameof(operationType));
        }

        ElementId = elementId;
        OperationType = operationType;
        HorizontalSteelDirection = horizontalSteelDirection;
        Position = position;
        HorizontalSteelBoundingBox = horizontalSteelBoundingBox;
        // The list reference is stored as passed in; the entity keeps no copy of its own.
        CurrentSupportedComponentBoundingBoxes = currentSupportedComponentBoundingBoxes;
    }

    //==================================================
    // 等価判定
    //==================================================

    /// <summary>
    /// 指定した支持材操作文脈エンティティが現在の支持材操作文脈エンティティと等価かを判定します。
    /// </summary>
    /// <param name="other">判定対象の支持材操作文脈エンティティ。</param>
    /// <returns>ElementId が一致する場合は true。</returns>
    public bool Equals(SupportOperationContextEntity? other)
    {
        if (other is null)
        {
            return false;
        }

        // Two contexts for the same steel element are equal even if their operation type,
        // direction or boxes differ.
        return ElementId.Equals(other.ElementId);
    }

    /// <summary>
    /// 指定したオブジェクトが等価かを判定します。
    /// </summary>
    /// <param name="obj">比較対象のオブジェクト。</param>
    /// <returns>等価なら true。</returns>
    public override bool Equals(object? obj)
    {
        // This also holds across subclasses: any two derived contexts with the same ID compare
        // equal.
        return obj is SupportOperationContextEntity other && Equals(other);
    }

    /// <summary>
    /// 現在インスタンスのハッシュコードを返します。
    /// </summary>
    /// <returns>ハッシュコード。</returns>
    public override int GetHashCode()
    {
        // The hash uses the same key as Equals, so equal contexts always share a hash code.
        return ElementId.GetHashCode();
    }
}
