/*
 * Turns a VZ or elbow fitting into route points. For each connector it intersects a line through
 * the fitting's position, running along the cross product of the connector's direction and plane
 * normal, with the connector's own axis. When no intersection is found it falls back to the
 * connector origin. BuildRawPoints appends the two points in an order set by the upstream flag,
 * while BuildBetweenPoints returns them shifted by a given vector. GetIntersections is static and
 * shared by both.
 */
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Routing;

namespace ObteRo.Infrastructure.StretchRouting;

/// <summary>
/// Stretch経路の上流・下流VZ/エルボ要素のRawPoint生成戦略
/// </summary>
public class StretchVZStrategy : IStretchConnectionPointStrategy
{
    /// <summary>
    /// Fixed at construction. Only BuildRawPoints reads it, so BuildBetweenPoints gives the same
    /// order for upstream and downstream fittings.
    /// </summary>
    private readonly bool _isUpstream;

    public StretchVZStrategy(bool isUpstream)
    {
        _isUpstream = isUpstream;
    }

    /// <summary>
    /// VZ/エルボ要素の移動ベクトルから交点を計算し、RawPointを生成
    /// </summary>
    /// <param name="rawPath">生成するRawPointを追加するリスト</param>
    /// <param name="component">VZ/エルボ要素</param>
    /// <param name="isParallelMovement">平行移動要素かどうか</param>
    public void BuildRawPoints(
        List<StretchConnectionPointValueObject> rawPath,
        ConnectorComponentEntityBase component,
        bool isParallelMovement)
    {
        ArgumentNullException.ThrowIfNull(rawPath);
        ArgumentNullException.ThrowIfNull(component);

        // Either intersection may be null, for example when the lines are parallel; the connector
        // origin is used in its place.
        var (intersectionPrimary, intersectionSecondary) = GetIntersections(component);

        // フォールバック処理
        var startPoint = intersectionPrimary ?? component.PrimaryConnector.Origin;
        var endPoint = intersectionSecondary ?? component.SecondaryConnector.Origin;

        // 上流/下流の判定から経路を生成
        var shape = component.Shape;

        // Upstream fittings are passed through against the connector order, so the secondary point
        // comes first to keep the path continuous.
        if (_isUpstream)
        {
            // 上流: 交点B → VZ始点
            rawPath.Add(new StretchConnectionPointValueObject(shape, endPoint));
            rawPath.Add(new StretchConnectionPointValueObject(shape, startPoint));
        }
        else
        {
            // 下流: VZ始点 → 交点B
            rawPath.Add(new StretchConnectionPointValueObject(shape, startPoint));
            rawPath.Add(new StretchConnectionPointValueObject(shape, endPoint));
        }
    }

    /// <summary>
    /// VZ/エルボ要素の間のRawPoint生成（直交移動用: 平行移動先の交点）
    /// </summary>
    /// <param name="component">VZ/エルボ要素</param>
    /// <param name="direction">法線方向（PJ断面積から算出した移動量を含む）</param>
    /// <returns>間の2点のRawPointリスト</returns>
    public List<StretchConnectionPointValueObject> BuildBetweenPoints(
        ConnectorComponentEntityBase component,
        DirectionValueObject direction)
    {
        // Unlike BuildRawPoints, it touches no existing list and returns a new two-element list
        // with the primary side first.
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(direction);

        var (intersectionPrimary, intersectionSecondary) = GetIntersections(component);

        // フォールバック処理
        var startPoint = intersectionPrimary ?? component.PrimaryConnector.Origin;
        var endPoint = intersectionSecondary ?? component.SecondaryConnector.Origin;

        var shape = component.Shape;

        // 平行移動先の交点（方向ベクトルを適用）
        var newStartIntersection = new PositionValueObject(
            startPoint.X + direction.X,
            startPoint.Y + direction.Y,
            startPoint.Z + direction.Z);
        // The same vector is added to both points, so the segment between them keeps its length
        // and direction. For example, (1,0,0) and (0,2,0) shifted by (0,0,0.5) become (1,0,0.5)
        // and (0,2,0.5).
        var newEndIntersection = new PositionValueObject(
            endPoint.X + direction.X,
            endPoint.Y + direction.Y,
            endPoint.Z + direction.Z);

        return
        [
            new StretchConnectionPointValueObject(shape, newStartIntersection),
            new StretchConnectionPointValueObject(shape, newEndIntersection)
        ];
    }

    /// <summary>
    /// VZ/エルボ要素の交点を計算
    /// </summary>
    private static (PositionValueObject? primary, PositionValueObject? secondary) GetIntersections(
        ConnectorComponentEntityBase component)
    {
        // The fitting position anchors both search lines, so both lines pass through that one
        // position.
        var position = component.Position;
        var primaryConnector = component.PrimaryConnector;
        var secondaryConnector = component.SecondaryConnector;

        // 主コネクタと副コネクタの移動可能平面を算出: cross(方向 × 法線)
        var primaryPlane = primaryConnector.Direction.CrossProduct(primaryConnector.PlaneNormal);
        // The cross product is perpendicular to both the connector direction and its plane normal.
        // For example, direction (1,0,0) with normal (0,0,1) gives (0,-1,0).
        var secondaryPlane = secondaryConnector.Direction.CrossProduct(secondaryConnector.PlaneNormal);

        // 交点を計算
        var service = new LineIntersectionDomainService();

        // 主コネクタの交点: 要素の位置ベース
        var primaryLine = new LineValueObject(position, primaryPlane);
        // This line runs through the connector origin along the connector direction, so a found
        // intersection is where the connector's axis meets the line from the fitting position.
        var primaryConnectorLine = new LineValueObject(primaryConnector.Origin, primaryConnector.Direction);
        var intersection1 = service.GetIntersection(primaryLine, primaryConnectorLine);

        // 副コネクタの交点: 要素の位置ベース
        var secondaryLine = new LineValueObject(position, secondaryPlane);
        var secondaryConnectorLine = new LineValueObject(secondaryConnector.Origin, secondaryConnector.Direction);
        var intersection2 = service.GetIntersection(secondaryLine, secondaryConnectorLine);

        // Each value is whatever the line service returned, null included; callers substitute
        // connector origins.
        return (intersection1, intersection2);
    }
}
