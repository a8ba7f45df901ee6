/*
 * Builds and tracks, in order, the chain of connecting parts (joiners, units, accessories) that
 * make up a route in the active Revit document. Connectors holds the parts in the order they were
 * added. CreateJoiner without an explicit connector extends from the secondary connector of the
 * last entry, so an origin or first part must be added first through SetRoutingOrigin or
 * SetFirstSelectedConnector. SetFamilySymbols supplies the family types that the factories place.
 * SetFinalSelectedConnector records the route's end part in EndConnector rather than in the list.
 * Delete removes a part from both the document and the list.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent.Origin;
using ObteRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Models.StructuralComponent
{
    internal class ConnectorFactory
    {
        /// <summary>
        /// Starts empty, so joiner creation before SetFamilySymbols finds no key for the joiner
        /// type and throws.
        /// </summary>
        private Dictionary<string, FamilySymbol> _familySymbols;
        private readonly JoinerFactory _joinerFactory;
        private readonly UnitFactory _unitFactory;
        /// <summary>
        /// Tried in list order, and the first creator whose SupportsType accepts the "タイプ" value
        /// builds the origin. The joiner creator shares _joinerFactory with this class.
        /// </summary>
        private readonly IReadOnlyList<IOriginCreator> _originCreators;
        private ConnectorBase _endConnector;
        public List<ConnectorBase> Connectors { get; private set; }
        /// <summary>
        /// Throws until SetFinalSelectedConnector has stored an end part.
        /// </summary>
        public ConnectorBase EndConnector => _endConnector ?? throw new ArgumentNullException("EndConnector");

        public ConnectorFactory()
        {
            Connectors = new List<ConnectorBase>();
            _familySymbols = new Dictionary<string, FamilySymbol>();
            _joinerFactory = new JoinerFactory();
            _unitFactory = new UnitFactory();
            _originCreators =
            [
                new JoinerOriginCreator(_joinerFactory),
                new UnitOriginCreator(),
                new AccessoryOriginCreator()
            ];
        }

        public void SetFamilySymbols(Dictionary<string, FamilySymbol> familySymbols)
        {
            // Stores the caller's dictionary reference, so later changes the caller makes to it
            // are seen by every following Create call.
            _familySymbols = familySymbols;
        }
        /// <summary>
        /// Precondition: Connectors is not empty, because on an empty list the index Count - 1 is
        /// -1 and the indexer throws. The joiner kind follows from how the travel direction
        /// previousPoint→currentPoint lines up with the last part's secondary connector.
        /// </summary>
        public Joiner CreateJoiner(XYZ previousPoint, XYZ currentPoint)
        {
            var joiner = _joinerFactory.Create(_familySymbols, Connectors[Connectors.Count - 1].SecondaryConnector, previousPoint, currentPoint);
            Connectors.Add(joiner);
            return joiner;
        }
        /// <summary>
        /// Same as the overload above, but it extends from a given connector, so it also works
        /// while Connectors is empty.
        /// </summary>
        public Joiner CreateJoiner(XYZ previousPoint, XYZ currentPoint, Connector connector)
        {
            var joiner = _joinerFactory.Create(_familySymbols, connector, previousPoint, currentPoint);

            Connectors.Add(joiner);
            return joiner;
        }
        /// <summary>
        /// The PJ orientation comes from the given directions, not from any previous part.
        /// </summary>
        public Joiner CreatePJ(XYZ placementPoint, XYZ directionZ, XYZ directionY)
        {
            var pj = _joinerFactory.CreatePJ(_familySymbols, placementPoint, directionZ, directionY);
            Connectors.Add(pj);
            return pj;
        }
        public Unit CreateUnit(Joiner previousJoiner, Joiner newestJoiner, XYZ selectedPoint)
        {
            var unit = _unitFactory.Create(_familySymbols, previousJoiner, newestJoiner, selectedPoint);
            Connectors.Add(unit);
            return unit;
        }
        /// <summary>
        /// The picked connector is the outgoing (secondary) side of an existing part. The primary
        /// side is the first other connector that is not described as "PB".
        /// </summary>
        public void SetRoutingOrigin(Connector secondaryConnector)
        {
            // A null argument also ends up here, because ?. yields null and the type pattern then
            // fails.
            if (secondaryConnector?.Owner is not FamilyInstance familyInstance)
            {
                throw new ArgumentNullException("secondaryConnector", "コネクタの親要素が FamilyInstance ではありません。");
            }
            var placementPoint = (familyInstance.Location as LocationPoint)?.Point
                ?? throw new Exception("接続部材位置の取得に失敗しました。");

            var type = GetConnectorType(familyInstance);
            // First throws if the family has no connector other than "PB" ones and the picked one.
            var primaryConnector = familyInstance.MEPModel.ConnectorManager.Connectors
                .Cast<Connector>()
                .First(c => c.Description != "PB" && c != secondaryConnector);

            var originCreator = _originCreators.FirstOrDefault(creator => creator.SupportsType(type))
                ?? throw new InvalidOperationException("起点には接続部材（JOINER/UNIT/ACCESSORY）を選択してください。");
            var origin = originCreator.Create(familyInstance, placementPoint, primaryConnector, secondaryConnector);
            Connectors.Add(origin);

        }
        /// <summary>
        /// Resolves connectors the same way as SetRoutingOrigin, but builds the part directly by
        /// switching on the "タイプ" value.
        /// </summary>
        public void SetFirstSelectedConnector(Connector secondaryConnector)
        {
            if (secondaryConnector.Owner is not FamilyInstance familyInstance)
            {
                throw new ArgumentNullException("familyInstance", "コネクターの親要素がFamilyInstanceではありません。");
            }
            var placementPoint = (familyInstance.Location as LocationPoint)?.Point
                ?? throw new Exception("接続部材位置の取得に失敗しました。");
            var type = GetConnectorType(familyInstance);
            // The "形状" parameter is required even for ACCESSORY, which does not use it, so a
            // missing value throws before the switch.
            var shape = GetConnectorShape(familyInstance);
            var primaryConnector = familyInstance.MEPModel.ConnectorManager.Connectors
                .Cast<Connector>()
                .First(c => c.Description != "PB" && c != secondaryConnector);

            ConnectorBase createdConnector = null;

            if (type == "JOINER")
            {
                createdConnector = new Joiner(_joinerFactory.GetJoinerType(shape), placementPoint, familyInstance, primaryConnector, secondaryConnector);
            }
            else if (type == "UNIT")
            {
                createdConnector = new Unit(_unitFactory.GetUnitType(shape), placementPoint, familyInstance, primaryConnector, secondaryConnector);
            }
            else if (type == "ACCESSORY")
            {
                createdConnector = new Accessory(placementPoint, familyInstance, primaryConnector, secondaryConnector);
            }
            // Reached with null for any "タイプ" value other than the three handled above.
            if (createdConnector == null)
            {
                throw new ArgumentNullException("createdConnector", "接続部材の取得に失敗しました。");
            }

            Connectors.Add(createdConnector);

        }
        /// <summary>
        /// Roles are reversed from SetFirstSelectedConnector. The picked connector is the incoming
        /// (primary) side, and the other non-"PB" connector becomes the secondary. The part is not
        /// added to Connectors.
        /// </summary>
        public void SetFinalSelectedConnector(Connector primaryConnector)
        {
            if (primaryConnector.Owner is not FamilyInstance familyInstance)
            {
                throw new ArgumentNullException("familyInstance", "コネクターの親要素がFamilyInstanceではありません。");
            }
            var placementPoint = (familyInstance.Location as LocationPoint)?.Point
                ?? throw new Exception("接続部材位置の取得に失敗しました。");
            var type = GetConnectorType(familyInstance);
            var shape = GetConnectorShape(familyInstance);
            var secondaryConnector = familyInstance.MEPModel.ConnectorManager.Connectors
                .Cast<Connector>()
                .First(c => c.Description != "PB" && c != primaryConnector);

            ConnectorBase createdConnector = null;

            if (type == "JOINER")
            {
                createdConnector = new Joiner(_joinerFactory.GetJoinerType(shape), placementPoint, familyInstance, primaryConnector, secondaryConnector);
            }
            else if (type == "UNIT")
            {
                createdConnector = new Unit(_unitFactory.GetUnitType(shape), placementPoint, familyInstance, primaryConnector, secondaryConnector);
            }
            else if (type == "ACCESSORY")
            {
                createdConnector = new Accessory(placementPoint, familyInstance, primaryConnector, secondaryConnector);
            }
            else if (type == "DUCT")
            {
                throw new InvalidOperationException("初回は接続部材を選択してください");
            }

            if (createdConnector == null)
            {
                throw new ArgumentNullException("createdConnector", "接続部材の取得に失敗しました。");
            }

            _endConnector = createdConnector;

        }
        /// <summary>
        /// Throws when the "タイプ" parameter read yields null, so callers never get a null type.
        /// </summary>
        public string GetConnectorType(FamilyInstance familyInstance) =>
          familyInstance.GetStringParam("タイプ")
          ?? throw new InvalidOperationException("インスタンスパラメータの「タイプ」項目が設定されていません。");
        public string GetConnectorShape(FamilyInstance familyInstance) =>
            familyInstance.GetStringParam("形状")
            ?? throw new InvalidOperationException("インスタンスパラメータの「形状」項目が設定されていません。");

        /// <summary>
        /// Only the four kinds listed count as units. HL, VL, PJ and all others return false.
        /// </summary>
        public bool IsUnit(ConnectorBase.ConnectorBaseType type)
        => type switch
        {
            ConnectorBase.ConnectorBaseType.DLD or ConnectorBase.ConnectorBaseType.DBND or ConnectorBase.ConnectorBaseType.ABND or ConnectorBase.ConnectorBaseType.DOFFSET => true,
            _ => false
        };

        public void Delete(ConnectorBase connectorBase)
        {
            // Deletes the element from the document first, then drops every list entry equal to
            // the part. Revit allows the deletion only inside an open transaction.
            var elementId = connectorBase.FamilyInstance.Id;
            RevitApi.Doc.Delete(elementId);
            Connectors.RemoveAll(c => c == connectorBase);
        }
    }
}
