/*
 * Contract that each stretch strategy implements. BuildRawPoints appends entries for one connector
 * base to a list the caller owns. BuildBetweenPoints returns a new list of points shifted by a
 * direction vector. Each entry is tagged with the connector's type.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent;
using static ObteRo.Models.StructuralComponent.ConnectorBase;
using System.Collections.Generic;

namespace ObteRo.Models.Routing.Stretch
{
    internal interface IStretchStrategy
    {
        /// <summary>
        /// ルートの構成点を rawPath に追加します。
        /// </summary>
        void BuildRawPoints(List<(ConnectorBaseType type, XYZ point)> rawPath, ConnectorBase connectorBase, bool isParallelMovement);

        /// <summary>
        /// 構成点を direction だけ移動した中間点を生成します。
        /// </summary>
        List<(ConnectorBaseType type, XYZ point)> BuildBetweenPoints(ConnectorBase connectorBase, XYZ direction);
    }
}
