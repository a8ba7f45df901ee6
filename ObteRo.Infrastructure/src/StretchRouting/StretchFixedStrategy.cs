/*
 * Stretch strategy for components that are not resized: it contributes only the component's own
 * shape and position, and no points in between.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StretchRouting;

namespace ObteRo.Infrastructure.StretchRouting
{
    /// <summary>
    /// 接続ポイント取得処理の固定長（T-VU）対応
    /// </summary>
    public class StretchFixedStrategy : IStretchConnectionPointStrategy
    {
        /// <summary>
        /// isParallelMovement is not used; the single point is appended to the caller's rawPath in
        /// place.
        /// </summary>
        public void BuildRawPoints(
            List<StretchConnectionPointValueObject> rawPath,
            ConnectorComponentEntityBase component,
            bool isParallelMovement)
        {
            ArgumentNullException.ThrowIfNull(rawPath);
            ArgumentNullException.ThrowIfNull(component);

            var position = component.Position;
            var shape = component.Shape;

            rawPath.Add(new StretchConnectionPointValueObject(shape, position));
        }

        /// <summary>
        /// 弊社製品専用のため実装なし
        /// </summary>
        public List<StretchConnectionPointValueObject> BuildBetweenPoints(
            ConnectorComponentEntityBase component,
            DirectionValueObject direction)
        {
            // Returns a new empty list for any direction.
            ArgumentNullException.ThrowIfNull(component);
            ArgumentNullException.ThrowIfNull(direction);

            // 何もしない
            return new List<StretchConnectionPointValueObject>();
        }
    }
}
