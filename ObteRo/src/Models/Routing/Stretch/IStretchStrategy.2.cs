/*
 * Strategy contract for stretching a route with typed connector points: BuildRawPoints receives
 * the path list as a parameter and returns nothing, while BuildBetweenPoints returns a new list
 * for a given direction.
 */
using ObteRo.Models.StructuralComponent;
using static ObteRo.Models.StructuralComponent.ConnectorBase;
using Autodesk.Revit.DB;

namespace ObteRo.Models.Routing.Stretch;

internal interface IStretchStrategy
{
    /// <summary>
    /// ストレッチ用の座標リストを生成します。
    /// </summary>
    void BuildRawPoints(List<(ConnectorBaseType, XYZ)> rawPath, ConnectorBase connectorBase, bool isParallelMovement);

    /// <summary>
    /// B型とB'型の間の座標リストを生成します。
    /// </summary>
    List<(ConnectorBaseType, XYZ)> BuildBetweenPoints(ConnectorBase connectorBase, XYZ direction);
}
