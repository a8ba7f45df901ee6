/*
 * Turns a PJ connector component into stretch connection points at its position. BuildRawPoints
 * appends them to a list the caller owns, and BuildBetweenPoints returns one point shifted by a
 * direction vector. How many points BuildRawPoints appends depends on the movement flag and on
 * whether the list is still empty, so the order of calls on a shared list matters.
 */
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Infrastructure.StretchRouting;

/// <summary>
/// Stretch経路の先頭・末尾PJ要素のRawPoint生成戦略
/// ConnectTo対象（移動対象以外が起点/終点）のPJ要素を処理
/// </summary>
public class StretchPJStrategy : IStretchConnectionPointStrategy
{
    /// <summary>
    /// PJ要素からRawPointを生成
    /// </summary>
    /// <param name="rawPath">生成するRawPointを追加するリスト</param>
    /// <param name="component">PJ要素</param>
    /// <param name="isParallelMovement">平行移動要素かどうか（末尾PJの場合true）</param>
    public void BuildRawPoints(
        List<StretchConnectionPointValueObject> rawPath,
        ConnectorComponentEntityBase component,
        bool isParallelMovement)
    {
        // Null arguments throw before the list is touched, so a failed call adds nothing.
        ArgumentNullException.ThrowIfNull(rawPath);
        ArgumentNullException.ThrowIfNull(component);

        var startPoint = component.Position;
        var shape = component.Shape;

        // In a parallel movement exactly one point is appended, whatever the list already holds.
        if (isParallelMovement)
        {
            // 平行移動: 1点のみ（平行移動先）
            rawPath.Add(new StretchConnectionPointValueObject(shape, startPoint));
        }
        else
        {
            // An empty list marks the head of the path. A non-empty list means the component
            // closes the path, and its leading point already comes from the list's last entry.
            if (rawPath.Count == 0)
            {
                // 先頭: 2点（始点 + 終点が起点と同じ）
                rawPath.Add(new StretchConnectionPointValueObject(shape, startPoint));
                // The same position is added a second time, so the path opens with a zero-length
                // leg at the component's position.
                rawPath.Add(new StretchConnectionPointValueObject(shape, startPoint));
            }
            else
            {
                // 末尾: 1点のみ（起点は既存のrawPath末尾が担う）
                rawPath.Add(new StretchConnectionPointValueObject(shape, startPoint));
            }
        }
    }

    /// <summary>
    /// PJ要素の間のRawPoint生成（直交移動用: 平行移動先の1点）
    /// </summary>
    /// <param name="component">PJ要素</param>
    /// <param name="direction">法線方向（PJ断面積から算出した移動量を含む）</param>
    /// <returns>間の1点のRawPointリスト</returns>
    public List<StretchConnectionPointValueObject> BuildBetweenPoints(
        ConnectorComponentEntityBase component,
        DirectionValueObject direction)
    {
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(direction);

        var position = component.Position;
        // The direction's components are added unchanged, so its length is the offset distance;
        // for example, position (1,2,3) with direction (0,0.5,0) gives (1,2.5,3).
        var startPoint = new PositionValueObject(
            position.X + direction.X,
            position.Y + direction.Y,
            position.Z + direction.Z);

        var shape = component.Shape;
        return
        [
            new StretchConnectionPointValueObject(shape, startPoint)
        ];
    }
}
