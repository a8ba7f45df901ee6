/*
 * Models a seismic-system component as an immutable entity identified solely by its ElementId, and
 * supplies static helpers that derive values from raw connector data. The helpers compute layout
 * direction, vertical flag, direction vector, component type and position, and callers can pass
 * those results to the constructor, which stores them without cross-checking. Every vertical or
 * horizontal test compares the absolute dot product of a normalized vector with world up (0,0,1)
 * against the two thresholds, so upward and downward vectors count alike. The helpers share no
 * state.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.SystemComponent;

/// <summary>
/// 耐震システム対象構成部材
/// </summary>
public class SeismicSystemComponentEntity : IEquatable<SeismicSystemComponentEntity>
{
    /// <summary>
    /// An absolute dot product of at least 0.99 with world up counts as vertical, which admits
    /// vectors within about 8.1 degrees of the Z axis.
    /// </summary>
    private const double VerticalDotThreshold = 0.99;
    /// <summary>
    /// An absolute dot product of at most 0.01 counts as horizontal, that is within about 0.57
    /// degrees of the XY plane; values between the two thresholds are neither.
    /// </summary>
    private const double HorizontalDotThreshold = 0.01;
    /// <summary>
    /// 固有ID
    /// </summary>
    public ElementIdValueObject ElementId { get; }

    /// <summary>
    /// 天井面との交差
    /// </summary>
    public bool IntersectsCeiling { get; }

    /// <summary>
    /// 配置方向
    /// </summary>
    public DirectionEnum LayoutDirection { get; }

    /// <summary>
    /// 垂直配置
    /// </summary>
    public bool IsVerticalLayout { get; }

    /// <summary>
    /// 構成部材の種別
    /// </summary>
    public ComponentType ComponentType { get; }

    /// <summary>
    /// ダクト構成部材
    /// </summary>
    public bool IsBusductComponent => ComponentType == ComponentType.Duct;

    /// <summary>
    /// 方向ベクトル
    /// </summary>
    public DirectionValueObject Direction { get; }

    /// <summary>
    /// 配置位置
    /// </summary>
    public PositionValueObject Position { get; }

    /// <summary>
    /// 構造部品(方向問わず)
    /// </summary>
    /// <param name="elementId">固有ID</param>
    /// <param name="intersectsCeiling">天井面との交差</param>
    /// <param name="layoutDirection">配置方向</param>
    /// <param name="isVerticalLayout">垂直配置</param>
    /// <param name="componentType">構成部材の種別</param>
    /// <param name="direction">方向ベクトル</param>
    public SeismicSystemComponentEntity(
        ElementIdValueObject elementId,
        bool intersectsCeiling,
        ComponentType componentType,
        DirectionEnum layoutDirection,
        bool isVerticalLayout,
        DirectionValueObject direction,
        PositionValueObject position)
    {
        // Only the reference-type arguments are checked; the flags and enums are stored as given,
        // so LayoutDirection and IsVerticalLayout are not reconciled with Direction here.
        ArgumentNullException.ThrowIfNull(elementId);
        ArgumentNullException.ThrowIfNull(direction);
        ArgumentNullException.ThrowIfNull(position);

        ElementId = elementId;
        IntersectsCeiling = intersectsCeiling;
        ComponentType = componentType;
        LayoutDirection = layoutDirection;
        IsVerticalLayout = isVerticalLayout;
        Direction = direction;
        Position = position;
    }

    /// <summary>
    /// 同一性比較
    /// </summary>
    /// <param name="other">比較対象</param>
    /// <returns>同一IDなら true</returns>
    public bool Equals(SeismicSystemComponentEntity? other)
    {
        if (other is null)
        {
            return false;
        }

        // Identity rests on ElementId alone, so two instances with the same ID compare equal even
        // if their direction, position or type differ.
        return ElementId.Equals(other.ElementId);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        return obj is SeismicSystemComponentEntity other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Hashes the same field that Equals compares, which keeps hash-based collections
        // consistent with equality.
        return ElementId.GetHashCode();
    }

    /// <summary>
    /// コネクタ向きおよびコネクタ面法線から配置方向を判定する。
    /// </summary>
    /// <param name="connectorDirections">コネクタ向きベクトル列</param>
    /// <param name="connectorPlaneNormals">コネクタ面法線ベクトル列</param>
    /// <returns>配置方向</returns>
    public static DirectionEnum GetLayoutDirectionFromConnectors(
        IReadOnlyList<DirectionValueObject> connectorDirections,
        IReadOnlyList<DirectionValueObject> connectorPlaneNormals)
    {
        ArgumentNullException.ThrowIfNull(connectorDirections);
        ArgumentNullException.ThrowIfNull(connectorPlaneNormals);

        var worldUp = new DirectionValueObject(0.0, 0.0, 1.0);
        // Directions and normals are paired by index; entries beyond the shorter list are ignored.
        var pairCount = Math.Min(connectorDirections.Count, connectorPlaneNormals.Count);

        for (var index = 0; index < pairCount; index++)
        {
            var connectorDirection = connectorDirections[index];
            var connectorPlaneNormal = connectorPlaneNormals[index];

            // A zero vector gives no usable direction, so that pair is skipped and the next pair
            // is tried.
            if (connectorDirection.IsZero() || connectorPlaneNormal.IsZero())
            {
                continue;
            }

            var planeNormal = connectorPlaneNormal.Normalize();
            // A connector face whose normal points along Z lies flat, which is read as a
            // horizontal layout; the first pair that decides either way returns at once, so later
            // pairs are never consulted.
            if (Math.Abs(planeNormal.DotProduct(worldUp)) >= VerticalDotThreshold)
            {
                return DirectionEnum.Horizontal;
            }

            // The cross product of the connector direction and the face normal is a vector lying
            // in the face; if it is vertical, the layout is vertical. Example: direction (1,0,0)
            // with normal (0,1,0) gives (0,0,1), dot 1.0, so Vertical.
            var inPlane = connectorDirection.Normalize().CrossProduct(planeNormal);
            if (!inPlane.IsZero()
                && Math.Abs(inPlane.Normalize().DotProduct(worldUp))
                >= VerticalDotThreshold)
            {
                return DirectionEnum.Vertical;
            }
        }

        // Reached when the lists are empty, when every pair holds a zero vector, or when no pair
        // passes either threshold.
        return DirectionEnum.Unknown;
    }

    /// <summary>
    /// 全コネクタ向きが鉛直かどうかを判定する。
    /// </summary>
    /// <param name="connectorDirections">コネクタ向きベクトル列</param>
    /// <returns>全向きが鉛直なら true</returns>
    public static bool IsVerticalLayoutFromDirections(
        IReadOnlyList<DirectionValueObject> connectorDirections)
    {
        ArgumentNullException.ThrowIfNull(connectorDirections);
        // An empty list yields false rather than the true the loop would otherwise return with no
        // directions to check.
        if (connectorDirections.Count == 0)
        {
            return false;
        }

        var worldUp = new DirectionValueObject(0.0, 0.0, 1.0);
        foreach (var connectorDirection in connectorDirections)
        {
            if (connectorDirection.IsZero())
            {
                return false;
            }

            var normalized = connectorDirection.Normalize();
            // A single tilted direction, like a single zero one, is enough to make the whole
            // result false.
            if (Math.Abs(normalized.DotProduct(worldUp)) < VerticalDotThreshold)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 最初の有効コネクタ向きを正規化して方向ベクトルとして返す。
    /// </summary>
    /// <param name="connectorDirections">有効コネクタ向きベクトル列</param>
    /// <returns>正規化済みベクトル</returns>
    public static DirectionValueObject GetDirection(
        IReadOnlyList<DirectionValueObject> connectorDirections)
    {
        ArgumentNullException.ThrowIfNull(connectorDirections);

        // Zero vectors are skipped, so the result is the first usable direction in list order.
        foreach (var connectorDirection in connectorDirections)
        {
            if (!connectorDirection.IsZero())
            {
                return connectorDirection.Normalize();
            }
        }

        // Thrown for an empty list as well as for a list holding only zero vectors.
        throw new InvalidOperationException(
            "有効なコネクタ方向が存在しないため、構成部材の向きを取得できませんでした。");
    }

    /// <summary>
    /// 構成部材種別文字列を ComponentType に変換する。
    /// </summary>
    /// <param name="componentTypeText">構成部材種別文字列</param>
    /// <returns>ComponentType。空白は None、未知値は Undefined</returns>
    public static ComponentType ParseComponentType(string? componentTypeText)
    {
        // Null, empty and whitespace-only text map to None, which keeps a missing value apart from
        // an unrecognized one.
        if (string.IsNullOrWhiteSpace(componentTypeText))
        {
            return ComponentType.None;
        }

        // Surrounding whitespace is trimmed and case is ignored, so " joiner " parses to Joiner;
        // text that matches no member yields Undefined.
        return Enum.TryParse(
            componentTypeText.Trim(),
            ignoreCase: true,
            out ComponentType parsedComponentType)
            ? parsedComponentType
            : ComponentType.Undefined;
    }

    /// <summary>
    /// ジョイナーまたはユニットが垂直と水平の両方の異方向ダクトを接続しているかどうかを判定する。
    /// </summary>
    /// <param name="componentType">構成部材種別</param>
    /// <param name="connectorDirections">コネクタ向きベクトル列</param>
    /// <returns>水平から垂直へ方向転換している場合は true、それ以外は false</returns>
    public static bool IsHorizontalToVerticalTransition(
        ComponentType componentType,
        IReadOnlyList<DirectionValueObject> connectorDirections)
    {
        ArgumentNullException.ThrowIfNull(connectorDirections);
        // Only joiners and units are considered; any other type returns false before the
        // directions are inspected.
        if (componentType != ComponentType.Joiner
            && componentType != ComponentType.Unit)
        {
            return false;
        }

        // Exactly two connector directions are required; any other count returns false.
        if (connectorDirections.Count != 2)
        {
            return false;
        }

        var hasVerticalDirection = false;
        var hasHorizontalDirection = false;
        var worldUp = new DirectionValueObject(0.0, 0.0, 1.0);

        foreach (var connectorDirection in connectorDirections)
        {
            if (connectorDirection.IsZero())
            {
                return false;
            }

            // Example: (0,0,1) gives 1.0 and marks vertical, (1,0,0) gives 0.0 and marks
            // horizontal, so that pair returns true; a 45-degree vector gives about 0.707 and
            // marks neither.
            var verticalOrHorizontalDot = Math.Abs(
                connectorDirection.Normalize().DotProduct(worldUp));
            if (verticalOrHorizontalDot >= VerticalDotThreshold)
            {
                hasVerticalDirection = true;
            }
            else if (verticalOrHorizontalDot <= HorizontalDotThreshold)
            {
                hasHorizontalDirection = true;
            }
        }

        // Two vertical or two horizontal directions set only one flag, so they return false.
        return hasVerticalDirection && hasHorizontalDirection;
    }

    /// <summary>
    /// LocationPointに基づく配置を探せなかった時に使用するフォールバック位置を返す。
    /// </summary>
    /// <param name="locationPointPosition">LocationPoint相当の配置位置</param>
    /// <param name="boundingBox">外接直方体</param>
    /// <returns>使用する配置位置</returns>
    public static PositionValueObject GetFallbackPosition(
        PositionValueObject? locationPointPosition,
        AxisAlignedBoundingBoxValueObject? boundingBox)
    {
        // Priority is the location point, then the bounding-box centre, then the origin, so the
        // result is never null.
        if (locationPointPosition is not null)
        {
            return locationPointPosition;
        }

        if (boundingBox is not null)
        {
            return boundingBox.Center;
        }

        // With neither source available, the origin (0,0,0) is returned.
        return new PositionValueObject(0.0, 0.0, 0.0);
    }

    /// <summary>
    /// 構成部材の始終点座標を返す。取得できない場合は代替座標（LocationPoint相当）を返す。
    /// </summary>
    /// <param name="startPosition">始点位置、取得できない場合は null</param>
    /// <param name="endPosition">終点位置、取得できない場合は null</param>
    /// <param name="fallbackPosition">始終点が取得できない場合に使用する代替座標（LocationPoint相当）</param>
    /// <returns>始点と終点座標のタプル、取得できない場合は代替座標を使用</returns>
    public static (PositionValueObject StartPosition, PositionValueObject EndPosition)
        GetStartEndPositions(
            PositionValueObject? startPosition,
            PositionValueObject? endPosition,
            PositionValueObject fallbackPosition)
    {
        ArgumentNullException.ThrowIfNull(fallbackPosition);

        // Each end falls back independently, so a missing start with a known end yields the pair
        // (fallback, end).
        return (
            startPosition ?? fallbackPosition,
            endPosition ?? fallbackPosition);
    }

    /// <summary>
    /// 接続ダクトの有効コネクタ原点Z座標に2段以上の高さ差が存在するかどうかを判定する。
    /// </summary>
    /// <param name="connectors">判定対象コネクタ（CategoryがPipeCurves以外を除外済み）</param>
    /// <param name="zTolerance">高さ差判定の許容差（フィート単位）</param>
    /// <returns>高さ差が許容差を超える場合は true、それ以外は false</returns>
    public static bool HasConnectorHeightDifference(
        IReadOnlyList<ConnectorEntity> connectors,
        double zTolerance)
    {
        ArgumentNullException.ThrowIfNull(connectors);

        // The tolerance is validated before the list size, so a bad tolerance throws even when the
        // list is empty.
        if (double.IsNaN(zTolerance) || double.IsInfinity(zTolerance))
        {
            throw new ArgumentOutOfRangeException(
                nameof(zTolerance),
                "高さ判定の許容差は有限値である必要があります。");
        }

        if (zTolerance < 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(zTolerance),
                "高さ判定の許容差は0以上である必要があります。");
        }

        // No connectors is an error, whereas a single connector is reported as having no
        // difference.
        if (connectors.Count == 0)
        {
            throw new InvalidOperationException(
                "高さ差判定に必要な有効コネクタが存在しません。");
        }

        if (connectors.Count == 1)
        {
            return false;
        }

        // Starting from the infinities lets the first connector set both bounds.
        var minZ = double.PositiveInfinity;
        var maxZ = double.NegativeInfinity;

        foreach (var connector in connectors)
        {
            var z = connector.Origin.Z;
            if (z < minZ)
            {
                minZ = z;
            }

            if (z > maxZ)
            {
                maxZ = z;
            }
        }

        // The comparison is strict: Z values 1.0, 1.5 and 3.0 span 2.0, which returns true with
        // tolerance 1.0 but false with tolerance 2.0.
        return maxZ - minZ > zTolerance;
    }
}
