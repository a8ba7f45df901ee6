using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ObteRo.SelectFilter
{
    /// <summary>
    /// コネクタ接続で連結された部材ネットワークを収集する。
    /// </summary>
    internal static class ConnectedElementNetworkCollector
    {
        /// <summary>
        /// startElemからコネクタ接続を幅優先で辿り、到達可能な要素ID集合を返す。
        /// </summary>
        public static ICollection<ElementId> CollectConnectedElementIds(BD bd, Element startElem)
        {
            return CollectConnectedElementIdsExcludingConnector(bd, startElem, null);
        }

        /// <summary>
        /// CollectConnectedElementIds と同じだが、excludedConnector の先へは辿らない。
        /// </summary>
        public static ICollection<ElementId> CollectConnectedElementIdsExcludingConnector(BD bd, Element startElem, Connector? excludedConnector)
        {
            // The start element is seeded into the set, so later links that point back to it are
            // never enqueued.
            HashSet<ElementId> collectedIds = new HashSet<ElementId> { startElem.Id };
            Queue<Element> queue = new Queue<Element>();
            queue.Enqueue(startElem);
            while (queue.Count > 0)
            {
                Element elem = queue.Dequeue();
                ConnectorManager connMgr = bd.BD_get_connectormanager(elem);
                // An element without a connector manager adds no edges, but it stays in the
                // result.
                if (connMgr == null) continue;
                foreach (Connector conn in connMgr.Connectors)
                {
                    if (!conn.IsConnected) continue;
                    if (excludedConnector != null && conn.Id == excludedConnector.Id && elem.Id == excludedConnector.Owner.Id) continue;
                    foreach (Connector neighbor in conn.AllRefs)
                    {
                        Element neighborElem = neighbor.Owner;
                        // HashSet.Add returns false for an element already seen. This way each
                        // element is enqueued at most once and loops in the connector graph still
                        // end.
                        if (collectedIds.Add(neighborElem.Id))
                        {
                            queue.Enqueue(neighborElem);
                        }
                    }
                }
            }
            return collectedIds;
        }
    }
}
