/*
 * Follows a chain of connected elements from a start terminal, one element at a time through
 * connector references. For each element it collects a ComponentModel with its FD parameter in
 * meters, whether it is a PJ joiner, its primary and secondary connectors and the distance between
 * them. The walk stops at a dead end, at an element already visited, at an element that is not a
 * family instance with connectors, or when no outbound connector remains. Connectors described as
 * PB are ignored throughout. Primary and secondary connectors are chosen by closeness to the
 * transformer location, or by the inbound connector when an element has two.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class ComponentTraverseService : IComponentTraverseService
    {
        public List<ComponentModel> GetAllConnectedComponents(TerminalPartModel startTerminal)
        {
            var components = new List<ComponentModel>();
            var visitedIds = new HashSet<ElementId>();
            // Used only to rank connectors by distance; without a transformer definition the
            // origin is used.
            var trPosition = startTerminal.TrDefinition?.Location ?? XYZ.Zero;

            // 最初のノードは開始端子
            components.Add(new ComponentModel(
                startTerminal.PrimaryConnector.Owner,
                RevitUtilities.GetNumericParam(startTerminal.PrimaryConnector.Owner, "FD", UnitTypeId.Meters) ?? 0.0,
                false,
                startTerminal.PrimaryConnector,
                null,
                0.0));
            visitedIds.Add(startTerminal.ElementId);

            var currentConnector = startTerminal.PrimaryConnector;
            var previousElementId = startTerminal.ElementId;
            while (true)
            {
                // Follows the current connector's references to the first connector whose owner
                // differs from the element just left, skipping PB connectors. With several such
                // references only the first is followed, so branches are not explored.
                var nextConnector = currentConnector?.AllRefs.Cast<Connector>()
                    .FirstOrDefault(conn => conn.Owner.Id != previousElementId && conn.Description != "PB");
                if (nextConnector is null)
                {
                    break;
                }

                var owner = nextConnector.Owner;
                // Visited IDs stop the walk if the chain loops back on itself.
                if (visitedIds.Contains(owner.Id))
                {
                    break;
                }
                visitedIds.Add(owner.Id);

                var connectors = (owner as FamilyInstance)?.MEPModel?.ConnectorManager?.Connectors;
                if (connectors is null || connectors.Size == 0)
                {
                    break;
                }

                var (primary, secondary) = DeterminePrimarySecondary(connectors, trPosition, nextConnector.Id);
                // This can throw InvalidOperationException when an element with primary and
                // secondary connectors has an empty 'タイプ' or '形状' parameter, and that aborts the
                // whole walk.
                var isPj = CreateConnectorBase(owner)?.GetConnectorType() == ConnectorBase.ConnectorBaseType.PJ;
                // This is the straight-line distance between the two connector origins in Revit
                // internal units, while FD is requested in meters. It is 0.0 for elements with
                // fewer than two non-PB connectors.
                var length = primary is not null && secondary is not null ? primary.Origin.DistanceTo(secondary.Origin) : 0.0;
                var fd = RevitUtilities.GetNumericParam(owner, "FD", UnitTypeId.Meters) ?? 0.0;
                components.Add(new ComponentModel(owner, fd, isPj, primary, secondary, length));

                // 流入側以外のコネクターから次の要素へ進む
                var outboundConnector = connectors.Cast<Connector>()
                    .FirstOrDefault(c => c.Id != nextConnector.Id && c.Description != "PB");
                if (outboundConnector is null)
                {
                    break;
                }
                currentConnector = outboundConnector;
                previousElementId = owner.Id;
            }

            return components;
        }

        private ConnectorBase CreateConnectorBase(Element element)
        {
            var fi = element as FamilyInstance;
            if (fi is null) return null;
            var connectorManager = fi.MEPModel?.ConnectorManager;
            if (connectorManager is null) return null;

            // Uses the connector info's IsPrimary flag, unlike DeterminePrimarySecondary, which
            // uses distance. Both connectors must exist before the type and shape parameters are
            // read.
            var primaryConnector = connectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.GetMEPConnectorInfo().IsPrimary);
            var secondaryConnector = connectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => !c.GetMEPConnectorInfo().IsPrimary);
            if (primaryConnector is null || secondaryConnector is null) return null;
            var connectorType = GetConnectorType(fi);
            var connectorShape = GetConnectorShape(fi);
            var connectorPosition = (fi.Location as LocationPoint)?.Point ?? XYZ.Zero;

            // Only these seven type and shape pairs build an object; any other pair gives null,
            // which the caller counts as not PJ.
            ConnectorBase cb = (connectorType, connectorShape) switch
            {
                ("JOINER", "PJ") => new Joiner(Joiner.Type.PJ, connectorPosition, fi, primaryConnector, secondaryConnector),
                ("JOINER", "HLJ") => new Joiner(Joiner.Type.HL, connectorPosition, fi, primaryConnector, secondaryConnector),
                ("JOINER", "VLJ") => new Joiner(Joiner.Type.VL, connectorPosition, fi, primaryConnector, secondaryConnector),
                ("UNIT", "VZU") => new Unit(Unit.Type.VZ, connectorPosition, fi, primaryConnector, secondaryConnector),
                ("UNIT", "HZU") => new Unit(Unit.Type.HZ, connectorPosition, fi, primaryConnector, secondaryConnector),
                ("UNIT", "HLVLUL") => new Unit(Unit.Type.HLVLL, connectorPosition, fi, primaryConnector, secondaryConnector),
                ("UNIT", "HLVLUR") => new Unit(Unit.Type.HLVLR, connectorPosition, fi, primaryConnector, secondaryConnector),
                _ => null
            };
            return cb;
        }

        private string GetConnectorType(FamilyInstance familyInstance)
        {
            var res = RevitUtilities.GetStringParamType(familyInstance, "タイプ");
            if (string.IsNullOrEmpty(res))
            {
                throw new System.InvalidOperationException("タイプパラメータの「タイプ」項目が設定されていません。");
            }
            return res;
        }

        private string GetConnectorShape(FamilyInstance familyInstance)
        {
            var res = RevitUtilities.GetStringParamType(familyInstance, "形状");
            if (string.IsNullOrEmpty(res))
            {
                throw new System.InvalidOperationException("タイプパラメータの「形状」項目が設定されていません。");
            }
            return res;
        }

        /// <summary>
        /// 引数の接続位置から最も近い、遠いコネクターをそれぞれプライマリ、セカンダリとしてセッティング。
        /// オプションで、引数で流れてきたコネクターIDをインバウンドの可能性がある場合は特定し
        /// 再度セカンダリを再定義する
        /// </summary>
        /// <param name="connectorSet">コネクターセット</param>
        /// <param name="trPos">変圧器の接続位置</param>
        /// <param name="inboundConnectorId">流入側コネクターのID</param>
        /// <returns>プライマリ、セカンダリ</returns>
        private (Connector, Connector) DeterminePrimarySecondary(ConnectorSet connectorSet, XYZ trPos, int? inboundConnectorId)
        {
            var connectorList = new List<Connector>();

            connectorList.AddRange(connectorSet.Cast<Connector>()
                .Where(c => c.Description != "PB"));

            if (connectorList.Count == 0)
            {
                return (null, null); // コネクタがない場合
            }
            if (connectorList.Count == 1)
            {
                return (connectorList[0], null); // 1つだけの場合
            }
            // 距離計算
            var closestConnector = connectorList.OrderBy(c => CalculateManhattanDistance(c.Origin, trPos)).First();
            var farthestConnector = connectorList.OrderByDescending(c => CalculateManhattanDistance(c.Origin, trPos)).First();
            // Id情報が取得でき、コネクターが2つの場合のみ流入側以外をセカンダリとする
            if (inboundConnectorId.HasValue && connectorList.Count == 2)
            {
                var inbound = connectorList.FirstOrDefault(c => c.Id == inboundConnectorId.Value);
                if (inbound is not null)
                {
                    var other = connectorList.First(c => c.Id != inbound.Id);
                    return (inbound, other);
                }
            }
            return (closestConnector, farthestConnector);
        }
        /// <summary>
        /// マンハッタン距離 (各軸の差分の絶対値の合計) を計算します
        /// </summary>
        /// <param name="a">位置A</param>
        /// <param name="b">位置B</param>
        /// <returns>マンハッタン距離</returns>
        private double CalculateManhattanDistance(XYZ a, XYZ b)
        {
            // For example, (1,2,3) and (4,0,3) give 3 + 2 + 0 = 5.
            var deltaX = System.Math.Abs(a.X - b.X);
            var deltaY = System.Math.Abs(a.Y - b.Y);
            var deltaZ = System.Math.Abs(a.Z - b.Z);
            return deltaX + deltaY + deltaZ;
        }
    }
}
