// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API): connectors
// and the MEP elements that own them.
namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
    public enum ConnectorType { Invalid, End, Curve, Physical, Logical }

    public interface IConnector
    {
        XYZ Origin { get; }
        Transform CoordinateSystem { get; }
    }

    public class MEPConnectorInfo
    {
        internal MEPConnectorInfo(bool isPrimary) { IsPrimary = isPrimary; }
        public bool IsPrimary { get; }
    }

    /// <summary>
    /// A connector with a coordinate system local to its owner (BasisZ points out of the owner).
    /// Connections are two-way: ConnectTo and DisconnectFrom change both ends.
    /// </summary>
    public class Connector : APIObject, IConnector
    {
        internal List<Connector> _refs = new();

        /// <summary>Host side: a connector template for <see cref="FamilySymbol.InstanceConnectors"/> or an owner's own connectors.</summary>
        public Connector(int id, Transform local)
        {
            Id = id;
            Local = new Transform(local);
        }

        private Transform _local;
        internal Transform Local { get => LocalFromOwner != null && Owner != null ? LocalFromOwner(Owner) : _local; set => _local = value; }
        /// <summary>Host side: a family-driven connector; its local system is computed from the owner (e.g. from its Length1) whenever read.</summary>
        public Func<Element, Transform> LocalFromOwner { get; set; }
        public int Id { get; }
        public Element Owner { get; internal set; }
        public Domain Domain { get; set; } = Domain.DomainCableTrayConduit;
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public double Width { get; set; }
        public double Height { get; set; }
        public string Description { get; set; }
        /// <summary>Host side: answered by GetMEPConnectorInfo().IsPrimary.</summary>
        public bool IsPrimary { get; set; }
        /// <summary>Host side: the system the connector belongs to.</summary>
        public MEPSystem MEPSystem { get; set; }

        public Transform CoordinateSystem => Owner.ConnectorSystem(this);
        public XYZ Origin => CoordinateSystem.Origin;
        public bool IsValidObject => Owner != null && Owner.IsValidObject;
        public ConnectorManager ConnectorManager => new ConnectorManager(Owner);
        public ConnectorSet AllRefs => new ConnectorSet(_refs);
        public bool IsConnected => _refs.Count > 0;
        public bool IsConnectedTo(Connector other) => _refs.Contains(other);
        public MEPConnectorInfo GetMEPConnectorInfo() => new MEPConnectorInfo(IsPrimary);

        public void ConnectTo(Connector other)
        {
            Owner.Document.CheckModifiable();
            if (other == this || other.Owner == Owner) throw new ArgumentException("A connector cannot connect to its own element.");
            if (!_refs.Contains(other)) _refs.Add(other);
            if (!other._refs.Contains(this)) other._refs.Add(this);
        }

        public void DisconnectFrom(Connector other)
        {
            Owner.Document.CheckModifiable();
            if (!_refs.Contains(other)) throw new ArgumentException("The connectors are not connected.");
            _refs.Remove(other);
            other._refs.Remove(this);
        }

        internal Connector CopyFor(Element owner) => new Connector(Id, _local)
        {
            LocalFromOwner = LocalFromOwner, Owner = owner, Domain = Domain, ConnectorType = ConnectorType,
            Width = Width, Height = Height, Description = Description, IsPrimary = IsPrimary, MEPSystem = MEPSystem,
        };
    }

    public class ConnectorSet : System.Collections.IEnumerable
    {
        private readonly List<Connector> _connectors;
        public ConnectorSet() { _connectors = new List<Connector>(); }
        internal ConnectorSet(IEnumerable<Connector> connectors) { _connectors = connectors.ToList(); }

        public int Size => _connectors.Count;
        public bool Insert(Connector connector) { if (_connectors.Contains(connector)) return false; _connectors.Add(connector); return true; }
        public System.Collections.IEnumerator GetEnumerator() => _connectors.GetEnumerator();
    }

    public class ConnectorManager : APIObject
    {
        internal ConnectorManager(Element owner) { Owner = owner; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(Owner._connectors);
        public ConnectorSet UnusedConnectors => new ConnectorSet(Owner._connectors.Where(c => !c.IsConnected));
    }

    public class MEPModel : APIObject
    {
        private readonly FamilyInstance _owner;
        internal MEPModel(FamilyInstance owner) { _owner = owner; }
        public ConnectorManager ConnectorManager => new ConnectorManager(_owner);
    }

    public class MEPSystem : Element
    {
        public MEPSystem(Document document, string name, Category category) : base(document, name, category) { }
        public ConnectorManager ConnectorManager => new ConnectorManager(this);

        /// <summary>Host side: adds one of the system's own connectors.</summary>
        public Connector AddConnector(Transform local)
        {
            var c = new Connector(_connectors.Count + 1, local) { Owner = this };
            _connectors.Add(c);
            return c;
        }
    }

    public class MEPCurve : HostObject
    {
        public MEPCurve(Document document, string name, Category category, Curve curve) : base(document, name, category)
        {
            _curve = curve;
            _connectors.Add(new Connector(0, Transform.Identity) { Owner = this });
            _connectors.Add(new Connector(1, Transform.Identity) { Owner = this });
        }

        public ConnectorManager ConnectorManager => new ConnectorManager(this);
        public override Location Location => new LocationCurve(this);

        /// <summary>Connector 0 sits on the curve's start, connector 1 on its end; BasisZ points away from the curve.</summary>
        internal override Transform ConnectorSystem(Connector connector)
        {
            var curve = _curve.CreateTransformed(_frame);
            var atStart = connector.Id == 0;
            var tangent = curve.ComputeDerivatives(curve.GetEndParameter(atStart ? 0 : 1), false).BasisX.Normalize();
            var z = atStart ? tangent.Negate() : tangent;
            var x = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisX;
            var t = Transform.Identity;
            t.Origin = curve.GetEndPoint(atStart ? 0 : 1);
            t.BasisZ = z; t.BasisX = x; t.BasisY = z.CrossProduct(x);
            return t;
        }
    }

    public class FabricationPart : Element
    {
        /// <summary>
        /// Every FabricationPart in this stub is in the fabrication containment category, whereas
        /// Revit's fabrication parts may also be ductwork, pipework or hangers.
        /// </summary>
        public FabricationPart(Document document, string name) : base(document, name, new Category(BuiltInCategory.OST_FabricationContainment)) { }
        public ConnectorManager ConnectorManager => new ConnectorManager(this);

        /// <summary>Host side: adds a connector at <paramref name="local"/>.</summary>
        public Connector AddConnector(Transform local)
        {
            var c = new Connector(_connectors.Count + 1, local) { Owner = this };
            _connectors.Add(c);
            return c;
        }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>An electrical circuit; host side sets its path points.</summary>
    public class ElectricalSystem : MEPSystem
    {
        public ElectricalSystem(Document document, string name) : base(document, name, new Category(BuiltInCategory.OST_ElectricalCircuit)) { }
        public List<XYZ> CircuitPath { get; } = new();
        public IList<XYZ> GetCircuitPath() => CircuitPath.ToList();
    }

    public class CableTrayConduitBase : MEPCurve
    {
        public CableTrayConduitBase(Document document, string name, Category category, Curve curve) : base(document, name, category, curve) { }
    }

    public class CableTray : CableTrayConduitBase
    {
        private CableTray(Document document, ElementType type, XYZ start, XYZ end) : base(document, type?.Name, new Category(BuiltInCategory.OST_CableTray), Line.CreateBound(start, end))
        {
            _typeId = type?.Id ?? ElementId.InvalidElementId;
            AddParameter(nameof(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM), 0.0, SpecTypeId.Length, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
            AddParameter(nameof(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM), 0.0, SpecTypeId.Length, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
            AddParameter(nameof(BuiltInParameter.RBS_CABLETRAY_RELATED_BOARD_TRANSITION_PARAM), ElementId.InvalidElementId, null, BuiltInParameter.RBS_CABLETRAY_RELATED_BOARD_TRANSITION_PARAM);
            AddParameter(nameof(BuiltInParameter.RBS_CABLETRAY_RELATED_RACEWAY_TRANSITION_PARAM), ElementId.InvalidElementId, null, BuiltInParameter.RBS_CABLETRAY_RELATED_RACEWAY_TRANSITION_PARAM);
        }

        public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            document.CheckModifiable();
            // In this stub, an id that names no element type gives a tray with an invalid type id
            // and a null name, whereas Revit's CableTray.Create throws ArgumentException when the
            // id is not a cable tray type.
            return new CableTray(document, document.GetElement(cableTrayType) as ElementType, startPoint, endPoint) { LevelId = levelId };
        }
    }
}
