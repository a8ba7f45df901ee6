/*
 * Wraps one plugin joiner family instance with its connectors, the PB connectors attached to it,
 * its Z coordinate and its floor. These are fixed at construction, while ElementId and Name are
 * read from the instance on each access.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Models.VoltageDropCalculation
{
    /// <summary>Plugin ジョイナー.</summary>
    public class PluginJoinerModel
    {
        /// <summary>
        /// Stores the connector set and PB connector list as given; HasConnectedPb is true when
        /// that list holds at least one connector.
        /// </summary>
        public PluginJoinerModel(FamilyInstance instance, ConnectorSet connectors,
             List<Connector> connectedPbConnectors, double zCoordinate, FloorModel floor)
        {
            Instance = instance;
            Connectors = connectors;
            ConnectedPbConnectors = connectedPbConnectors;
            ZCoordinate = zCoordinate;
            Floor = floor;
        }

        /// <summary>ファミリインスタンス</summary>
        public FamilyInstance Instance { get; }

        /// <summary>コネクタセット</summary>
        public ConnectorSet Connectors { get; }

        /// <summary>PBコネクタリスト</summary>
        public List<Connector> ConnectedPbConnectors { get; }

        /// <summary>プロパティ ElementId.</summary>
        public ElementId ElementId => Instance.Id;

        /// <summary>プロパティ ファミリ名</summary>
        public string Name => Instance.Name;

        /// <summary>Z座標</summary>
        public double ZCoordinate { get; }

        /// <summary>フロア</summary>
        public FloorModel Floor { get; }

        // PB ジョイナー判定 (false=なし, true=あり)
        public bool HasConnectedPb => ConnectedPbConnectors.Any();
    }
}
