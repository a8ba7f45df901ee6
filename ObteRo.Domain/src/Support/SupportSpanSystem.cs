/*
 * Holds the inputs to the support span calculation as immutable records: one record per system
 * component and one record for the whole system. The component record validates its arguments and
 * takes a snapshot of its connectors. It supplies a bounding box that falls back to the box
 * spanned by its two end positions. Its connector height check is passed to
 * SeismicSystemComponentEntity. The system record takes snapshots of its component and support
 * lists and can narrow the components to a set of element IDs, keeping their original order.
 */
using System.Collections.Immutable;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.SystemComponent;

namespace ObteRo.Domain.Support;

/// <summary>
/// 支持間隔用の系統部材情報です。
/// </summary>
public sealed record SupportSpanSystemComponentValueObject
{
    /// <summary>
    /// Copy of the connector list taken at construction, so later changes to the caller's list do
    /// not reach this object.
    /// </summary>
    private readonly ImmutableArray<ConnectorEntity> _connectors;

    /// <summary>
    /// 支持間隔用の系統部材情報を生成します。
    /// </summary>
    /// <param name="elementId">系統部材要素IDです。</param>
    /// <param name="fdLength">FD距離です。</param>
    /// <param name="boundingBox">系統部材の3次元外形です。</param>
    /// <param name="isVerticalLayout">垂直配置の部材かどうかです。</param>
    /// <param name="isHorizontalToVerticalTransition">水平から垂直への切り替わり部材かどうかです。</param>
    /// <param name="startPosition">始点位置です。</param>
    /// <param name="endPosition">終点位置です。</param>
    /// <param name="connectors">コネクタ一覧です。</param>
    public SupportSpanSystemComponentValueObject(
        ElementIdValueObject elementId,
        double fdLength,
        AxisAlignedBoundingBoxValueObject? boundingBox,
        bool isVerticalLayout,
        bool isHorizontalToVerticalTransition,
        PositionValueObject startPosition,
        PositionValueObject endPosition,
        IReadOnlyList<ConnectorEntity> connectors)
    {
        ArgumentNullException.ThrowIfNull(elementId);
        ArgumentNullException.ThrowIfNull(startPosition);
        ArgumentNullException.ThrowIfNull(endPosition);
        ArgumentNullException.ThrowIfNull(connectors);

        // NaN and infinities are rejected first because NaN < 0 is false, so NaN would otherwise
        // pass the non-negative check below.
        if (double.IsNaN(fdLength) || double.IsInfinity(fdLength))
        {
            throw new ArgumentOutOfRangeException(nameof(fdLength), "FD距離は有限の値である必要があります。");
        }

        // Zero is accepted; only negative lengths are rejected here.
        if (fdLength < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fdLength), "FD距離は0以上である必要があります。");
        }

        ElementId = elementId;
        FdLength = fdLength;
        // A null box is kept as null; GetEffectiveBoundingBox then builds one from the end
        // positions.
        BoundingBox = boundingBox;
        IsVerticalLayout = isVerticalLayout;
        IsHorizontalToVerticalTransition = isHorizontalToVerticalTransition;
        StartPosition = startPosition;
        EndPosition = endPosition;
        // Copies the connectors into an immutable array, so an empty list gives a component with
        // no connectors, as the shorter constructors use.
        _connectors = [.. connectors];
    }

    /// <summary>
    /// コネクタ無しで支持間隔用の系統部材情報を生成します。
    /// </summary>
    public SupportSpanSystemComponentValueObject(
        ElementIdValueObject elementId,
        double fdLength,
        AxisAlignedBoundingBoxValueObject? boundingBox,
        bool isVerticalLayout,
        bool isHorizontalToVerticalTransition,
        PositionValueObject startPosition,
        PositionValueObject endPosition)
        : this(elementId, fdLength, boundingBox, isVerticalLayout, isHorizontalToVerticalTransition, startPosition, endPosition, [])
    {
    }

    /// <summary>
    /// 水平から垂直への切り替わり部材ではない系統部材情報を生成します。
    /// </summary>
    public SupportSpanSystemComponentValueObject(
        ElementIdValueObject elementId,
        double fdLength,
        AxisAlignedBoundingBoxValueObject? boundingBox,
        bool isVerticalLayout,
        PositionValueObject startPosition,
        PositionValueObject endPosition,
        IReadOnlyList<ConnectorEntity> connectors)
        : this(elementId, fdLength, boundingBox, isVerticalLayout, false, startPosition, endPosition, connectors)
    {
    }

    /// <summary>
    /// 水平から垂直への切り替わり部材ではない、コネクタ無しの系統部材情報を生成します。
    /// </summary>
    public SupportSpanSystemComponentValueObject(
        ElementIdValueObject elementId,
        double fdLength,
        AxisAlignedBoundingBoxValueObject? boundingBox,
        bool isVerticalLayout,
        PositionValueObject startPosition,
        PositionValueObject endPosition)
        : this(elementId, fdLength, boundingBox, isVerticalLayout, false, startPosition, endPosition, [])
    {
    }

    public ElementIdValueObject ElementId { get; }
    public double FdLength { get; }
    public AxisAlignedBoundingBoxValueObject? BoundingBox { get; }
    public bool IsVerticalLayout { get; }
    public bool IsHorizontalToVerticalTransition { get; }
    public PositionValueObject StartPosition { get; }
    public PositionValueObject EndPosition { get; }
    /// <summary>
    /// Exposes the immutable array as a read-only list, so callers cannot add or remove connectors.
    /// </summary>
    public IReadOnlyList<ConnectorEntity> Connectors => _connectors;

    /// <summary>
    /// 系統部材の有効な3次元外形を返します。
    /// </summary>
    /// <returns>3次元外形情報を持つ場合はその外形です。持たない場合は端点位置から計算した外形です。</returns>
    public AxisAlignedBoundingBoxValueObject GetEffectiveBoundingBox()
    {
        // Without a stored box, each axis takes the min and max of the two end positions. For
        // example, start (100, 0, 50) and end (0, 20, 50) give min (0, 0, 50) and max (100, 20,
        // 50), a box of zero height. A stored box is returned unchanged.
        return BoundingBox is null
            ? new AxisAlignedBoundingBoxValueObject(
                new PositionValueObject(
                    Math.Min(StartPosition.X, EndPosition.X),
                    Math.Min(StartPosition.Y, EndPosition.Y),
                    Math.Min(StartPosition.Z, EndPosition.Z)),
                new PositionValueObject(
                    Math.Max(StartPosition.X, EndPosition.X),
                    Math.Max(StartPosition.Y, EndPosition.Y),
                    Math.Max(StartPosition.Z, EndPosition.Z)))
            : BoundingBox;
    }

    /// <summary>
    /// 系統部材のコネクタ間に高さ差があるかどうかを判定します。
    /// </summary>
    /// <param name="zTolerance">高さ差を無視する判定許容値[mm]です。</param>
    /// <returns>高さ差がある場合は true、それ以外の場合は false です。</returns>
    public bool HasConnectorHeightDifference(double zTolerance)
    {
        // Passes the connector snapshot and tolerance unchanged, so this method and
        // SeismicSystemComponentEntity apply the same height rule.
        return SeismicSystemComponentEntity.HasConnectorHeightDifference(
            Connectors,
            zTolerance);
    }
}

/// <summary>
/// 支持間隔で使用する系統部材と支持材の集合です。
/// </summary>
public sealed record SupportSpanSystemValueObject
{
    /// <summary>
    /// Both lists are copied at construction and never change afterwards.
    /// </summary>
    private readonly ImmutableArray<SupportSpanSystemComponentValueObject> _components;
    private readonly ImmutableArray<SupportSpanSupportValueObject> _supports;

    /// <summary>
    /// 支持間隔で使用する系統部材と支持材の集合を生成します。
    /// </summary>
    /// <param name="components">系統部材集合です。</param>
    /// <param name="supports">支持材集合です。</param>
    public SupportSpanSystemValueObject(
        IReadOnlyList<SupportSpanSystemComponentValueObject> components,
        IReadOnlyList<SupportSpanSupportValueObject> supports)
    {
        ArgumentNullException.ThrowIfNull(components);
        ArgumentNullException.ThrowIfNull(supports);

        // The copies mean later edits to the caller's lists do not change this system.
        _components = [.. components];
        _supports = [.. supports];
    }

    public IReadOnlyList<SupportSpanSystemComponentValueObject> Components => _components;
    public IReadOnlyList<SupportSpanSupportValueObject> Supports => _supports;

    /// <summary>
    /// 指定された要素ID集合に含まれる系統部材だけを取得します。
    /// </summary>
    /// <param name="scope">対象の要素ID集合です。</param>
    /// <returns>対象の要素ID集合に含まれる系統部材集合です。</returns>
    public IReadOnlyList<SupportSpanSystemComponentValueObject> FilterComponentsByScope(ISet<ElementIdValueObject> scope)
    {
        ArgumentNullException.ThrowIfNull(scope);

        var filteredComponents = new List<SupportSpanSystemComponentValueObject>();
        foreach (var component in Components)
        {
            // Matching depends on how the given set compares ElementIdValueObject values.
            // Components keep their order in Components, and duplicate entries are all kept.
            if (scope.Contains(component.ElementId))
            {
                filteredComponents.Add(component);
            }
        }

        // Returns a new list on each call; an empty scope gives an empty list.
        return [.. filteredComponents];
    }
}
