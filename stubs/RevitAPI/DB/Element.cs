// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API): elements.
// Every element keeps its geometry, curve and connectors in local coordinates placed by one
// transform (_frame); moving, rotating or mirroring an element changes only that transform.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public abstract class APIObject { }

    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

        public long Value { get; }
        public static ElementId InvalidElementId => new ElementId(-1L);

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_GenericModel = -2000001,
        OST_CableTray,
        OST_CableTrayFitting,
        OST_ElectricalEquipment = -2001040,
        OST_ElectricalCircuit,
        OST_Floors,
        OST_Ceilings,
        OST_Roofs,
        OST_Walls,
        OST_Levels,
        OST_Grids,
        OST_Views,
        OST_Lines,
        OST_ProjectInformation,
        OST_ShaftOpening,
        OST_IOSModelGroups,
        OST_FabricationContainment,
    }

    public class Category
    {
        /// <summary>Display names the callers compare against (Japanese Revit); other categories show their enum name.</summary>
        private static readonly Dictionary<BuiltInCategory, string> Names = new()
        {
            [BuiltInCategory.OST_CableTray] = "ケーブル ラック",
            [BuiltInCategory.OST_CableTrayFitting] = "ケーブル ラック継手",
            [BuiltInCategory.OST_ElectricalCircuit] = "電気回路",
            [BuiltInCategory.OST_ElectricalEquipment] = "電気設備",
            [BuiltInCategory.OST_FabricationContainment] = "MEP 製造用収納部品",
        };

        public Category(BuiltInCategory builtInCategory, string name = null)
        {
            BuiltInCategory = builtInCategory;
            Name = name ?? (Names.TryGetValue(builtInCategory, out var n) ? n : builtInCategory.ToString().Replace("OST_", ""));
        }

        public BuiltInCategory BuiltInCategory { get; }
        public ElementId Id => new ElementId(BuiltInCategory);
        public string Name { get; }

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => new Category(categoryId);
    }

    public class Element
    {
        internal Transform _frame = Transform.Identity;
        internal List<Parameter> _parameters = new();
        internal List<Connector> _connectors = new();
        /// <summary>Geometry in local coordinates.</summary>
        internal List<GeometryObject> _geometry = new();
        /// <summary>Location curve in local coordinates, for curve-driven elements.</summary>
        internal Curve _curve;
        internal ElementId _typeId = ElementId.InvalidElementId;
        private string _name;

        /// <summary>Host side: creates the element and adds it to <paramref name="document"/>.</summary>
        public Element(Document document, string name = null, Category category = null)
        {
            Document = document;
            _name = name ?? string.Empty;
            Category = category;
            document.Add(this);
        }

        public Document Document { get; }
        public ElementId Id { get; internal set; }
        public virtual string Name { get => _name; set => _name = value; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
        public bool IsValidObject => Document.Contains(this);
        public virtual Location Location => null;

        public ElementId GetTypeId() => _typeId;

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            Document.CheckModifiable();
            _typeId = typeId;
            return Id;
        }

        /// <summary>Host side: adds a parameter; its storage type follows the value (double, int, bool, string or ElementId).</summary>
        public Parameter AddParameter(string name, object value, ForgeTypeId dataType = null, BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
        {
            var p = Parameter.ForValue(name, value, dataType, builtInParameter);
            p.Element = this;
            _parameters.Add(p);
            return p;
        }

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);
        public ParameterSet Parameters => new ParameterSet(_parameters);

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            if (parameterId == BuiltInParameter.ELEM_CATEGORY_PARAM && Category != null)
                return new Parameter("Category", StorageType.ElementId, null, parameterId) { Element = this, IsReadOnly = true, Value = Category.Id };
            return _parameters.FirstOrDefault(p => p.BuiltInParameter == parameterId && parameterId != BuiltInParameter.INVALID);
        }

        public Parameter get_Parameter(Definition definition) =>
            _parameters.FirstOrDefault(p => p.Definition == definition || (p.Definition.Name == definition.Name && p.Definition.GetType() == definition.GetType()));

        /// <summary>Host side: the element's own geometry, in local coordinates.</summary>
        public IList<GeometryObject> Geometry => _geometry;

        /// <summary>
        /// The options argument is ignored, so detail level and view settings have no effect. Revit
        /// takes them into account.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) =>
            _geometry.Count == 0 ? null : new GeometryElement(_geometry.Select(g => g.Transformed(_frame, this)));

        /// <summary>The box around the element's geometry, curve, connectors and location point; null when it has none.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            var points = (get_Geometry(new Options())?.Points() ?? Enumerable.Empty<XYZ>())
                .Concat(_connectors.Select(c => c.Origin))
                .ToList();
            if (Location is LocationPoint lp) points.Add(lp.Point);
            if (Location is LocationCurve lc) points.AddRange(lc.Curve.Tessellate());
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.GeometryObject;

        /// <summary>World coordinate system of one of this element's connectors.</summary>
        internal virtual Transform ConnectorSystem(Connector connector) => _frame.Multiply(connector.Local);

        /// <summary>Moves, rotates or mirrors the element by <paramref name="t"/>.</summary>
        internal virtual void ApplyTransform(Transform t) => _frame = t.Multiply(_frame);

        /// <summary>True when deleting any of <paramref name="deleted"/> deletes this element too.</summary>
        internal virtual bool DependsOn(ISet<Element> deleted) =>
            GroupId != ElementId.InvalidElementId && deleted.Any(d => d.Id == GroupId);

        /// <summary>Objects whose fields make up this element's state, for transaction rollback.</summary>
        internal IEnumerable<object> StateObjects() => new object[] { this }.Concat(_parameters).Concat(_connectors);

        public override string ToString() => $"{GetType().Name} {Id} {Name}";
    }

    public abstract class Location : APIObject
    {
        internal Location(Element owner) { Owner = owner; }
        internal Element Owner { get; }

        public bool Move(XYZ translation)
        {
            Owner.Document.CheckModifiable();
            Owner.ApplyTransform(Transform.CreateTranslation(translation));
            return true;
        }

        public bool Rotate(Line axis, double angle)
        {
            Owner.Document.CheckModifiable();
            Owner.ApplyTransform(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            return true;
        }
    }

    public class LocationPoint : Location
    {
        internal LocationPoint(Element owner) : base(owner) { }

        public XYZ Point
        {
            get => Owner._frame.Origin;
            set
            {
                Owner.Document.CheckModifiable();
                Owner.ApplyTransform(Transform.CreateTranslation(value - Owner._frame.Origin));
            }
        }

        /// <summary>Angle of the element's X axis in the XY plane.</summary>
        public double Rotation => Math.Atan2(Owner._frame.BasisX.Y, Owner._frame.BasisX.X);
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(Element owner) : base(owner) { }

        public Curve Curve
        {
            get => Owner._curve.CreateTransformed(Owner._frame);
            set
            {
                Owner.Document.CheckModifiable();
                Owner._curve = value.CreateTransformed(Owner._frame.Inverse);
            }
        }
    }

    public class ElementType : Element
    {
        public ElementType(Document document, string name, Category category = null) : base(document, name, category) { }
        public virtual string FamilyName => string.Empty;
    }

    public class Family : Element
    {
        public Family(Document document, string name, Category familyCategory = null) : base(document, name, null)
        {
            FamilyCategory = familyCategory;
        }

        public Category FamilyCategory { get; set; }

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    /// <summary>
    /// A family type. Host side: <see cref="InstanceParameters"/>, <see cref="InstanceConnectors"/> and
    /// <see cref="Element.Geometry"/> describe what every instance placed from it gets (connectors and
    /// geometry in the instance's local coordinates).
    /// </summary>
    public class FamilySymbol : ElementType
    {
        private bool _isActive;

        public FamilySymbol(Family family, string name) : base(family.Document, name, family.FamilyCategory)
        {
            Family = family;
        }

        public Family Family { get; }
        public override string FamilyName => Family.Name;
        public bool IsActive => _isActive;
        public List<Parameter> InstanceParameters { get; } = new();
        public List<Connector> InstanceConnectors { get; } = new();

        public void Activate()
        {
            Document.CheckModifiable();
            _isActive = true;
        }

        /// <summary>Host side: adds an instance parameter that every new instance gets a copy of.</summary>
        public Parameter AddInstanceParameter(string name, object value, ForgeTypeId dataType = null, BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
        {
            var p = Parameter.ForValue(name, value, dataType, builtInParameter);
            InstanceParameters.Add(p);
            return p;
        }

        /// <summary>Host side: adds a connector at <paramref name="local"/> (BasisZ pointing out) that every new instance gets a copy of.</summary>
        public Connector AddInstanceConnector(Transform local, bool isPrimary = false, string description = null)
        {
            var c = new Connector(InstanceConnectors.Count + 1, local) { IsPrimary = isPrimary, Description = description };
            InstanceConnectors.Add(c);
            return c;
        }

        internal override bool DependsOn(ISet<Element> deleted) => deleted.Contains(Family) || base.DependsOn(deleted);
    }

    public class Instance : Element
    {
        public Instance(Document document, string name = null, Category category = null) : base(document, name, category) { }
        public Transform GetTransform() => new Transform(_frame);
        public virtual Transform GetTotalTransform() => new Transform(_frame);
    }

    public class FamilyInstance : Instance
    {
        /// <summary>Host side (and Document.Create): places <paramref name="symbol"/> by <paramref name="placement"/>.</summary>
        public FamilyInstance(FamilySymbol symbol, Transform placement) : base(symbol.Document, null, symbol.Family.FamilyCategory ?? symbol.Category)
        {
            _typeId = symbol.Id;
            _frame = new Transform(placement);
            foreach (var p in symbol.InstanceParameters)
            {
                var copy = p.Copy();
                copy.Element = this;
                _parameters.Add(copy);
            }
            foreach (var c in symbol.InstanceConnectors)
                _connectors.Add(c.CopyFor(this));
        }

        public FamilySymbol Symbol => Document.GetElement(_typeId) as FamilySymbol;
        public override string Name { get => Symbol?.Name ?? string.Empty; set => throw new InvalidOperationException("The name of a family instance is its type's name."); }
        public Element Host { get; set; }
        public StructuralType StructuralType { get; internal set; } = StructuralType.NonStructural;
        public FamilyInstance SuperComponent { get; set; }
        public MEPModel MEPModel => new MEPModel(this);
        public override Location Location => new LocationPoint(this);
        public XYZ HandOrientation => _frame.BasisX;
        public XYZ FacingOrientation => _frame.BasisY;

        public ICollection<ElementId> GetSubComponentIds() =>
            Document.Elements.OfType<FamilyInstance>().Where(f => f.SuperComponent == this).Select(f => f.Id).ToList();

        public override ElementId ChangeTypeId(ElementId typeId)
        {
            if (Document.GetElement(typeId) is not FamilySymbol) throw new ArgumentException("The type is not a family symbol.", nameof(typeId));
            return base.ChangeTypeId(typeId);
        }

        /// <summary>
        /// The options argument is ignored here as well.
        /// </summary>
        public override GeometryElement get_Geometry(Options options)
        {
            var symbolGeometry = Symbol?.Geometry ?? new List<GeometryObject>();
            if (symbolGeometry.Count == 0 && _geometry.Count == 0) return null;
            return new GeometryElement(new GeometryObject[] { new GeometryInstance(symbolGeometry, GetTransform(), this) }
                .Concat(_geometry.Select(g => g.Transformed(_frame, this))));
        }

        internal override void ApplyTransform(Transform t)
        {
            base.ApplyTransform(t);
            foreach (var sub in Document.Elements.OfType<FamilyInstance>().Where(f => f.SuperComponent == this).ToList())
                sub.ApplyTransform(t);
        }

        internal override bool DependsOn(ISet<Element> deleted) =>
            deleted.Any(d => d.Id == _typeId) || (SuperComponent != null && deleted.Contains(SuperComponent)) || base.DependsOn(deleted);
    }

    public class Level : Element
    {
        public Level(Document document, string name, double elevation) : base(document, name, new Category(BuiltInCategory.OST_Levels))
        {
            Elevation = elevation;
        }

        public double Elevation { get; set; }
    }

    public class Grid : Element
    {
        public Grid(Document document, string name, Curve curve) : base(document, name, new Category(BuiltInCategory.OST_Grids))
        {
            _curve = curve;
        }

        public Curve Curve => _curve.CreateTransformed(_frame);
    }

    public class Group : Element
    {
        internal List<ElementId> _memberIds;

        internal Group(Document document, ICollection<ElementId> memberIds) : base(document, "Group", new Category(BuiltInCategory.OST_IOSModelGroups))
        {
            _memberIds = memberIds.ToList();
            var box = memberIds.Select(document.GetElement).Select(e => e?.get_BoundingBox(null)).Where(b => b != null).ToList();
            _frame = Transform.CreateTranslation(box.Count == 0 ? XYZ.Zero : new XYZ(
                (box.Min(b => b.Min.X) + box.Max(b => b.Max.X)) / 2,
                (box.Min(b => b.Min.Y) + box.Max(b => b.Max.Y)) / 2,
                box.Min(b => b.Min.Z)));
            foreach (var id in _memberIds) document.GetElement(id).GroupId = Id;
        }

        public override Location Location => new LocationPoint(this);
        internal IList<ElementId> GetMemberIds() => _memberIds.Where(id => Document.GetElement(id) != null).ToList();

        internal override void ApplyTransform(Transform t)
        {
            base.ApplyTransform(t);
            foreach (var member in GetMemberIds().Select(Document.GetElement)) member.ApplyTransform(t);
        }
    }

    public class DirectShape : Element
    {
        private DirectShape(Document document, ElementId categoryId) : base(document, "DirectShape", new Category((BuiltInCategory)categoryId.Value)) { }

        public string ApplicationId { get; set; }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            document.CheckModifiable();
            return new DirectShape(document, categoryId);
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Document.CheckModifiable();
            _geometry = shape.Select(g => g.Transformed(_frame.Inverse, null)).ToList();
        }
    }

    public class SketchPlane : Element
    {
        private SketchPlane(Document document) : base(document, "SketchPlane") { }

        /// <summary>
        /// The plane argument is ignored and nothing about it is stored. Revit keeps the plane on
        /// the sketch plane it creates.
        /// </summary>
        public static SketchPlane Create(Document document, Plane plane)
        {
            document.CheckModifiable();
            return new SketchPlane(document);
        }
    }

    public class CurveElement : Element
    {
        internal CurveElement(Document document, Curve curve) : base(document, "Model Lines", new Category(BuiltInCategory.OST_Lines))
        {
            _curve = curve;
        }

        public override Location Location => new LocationCurve(this);
        public override GeometryElement get_Geometry(Options options) => new GeometryElement(new[] { _curve.Transformed(_frame, this) });
    }

    public class ModelCurve : CurveElement
    {
        internal ModelCurve(Document document, Curve curve) : base(document, curve) { }
    }

    public class View : Element
    {
        internal Dictionary<long, OverrideGraphicSettings> _overrides = new();

        public View(Document document, string name) : base(document, name, new Category(BuiltInCategory.OST_Views)) { }

        /// <summary>Host side: the screen's right and up directions in model coordinates.</summary>
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            new OverrideGraphicSettings(_overrides.TryGetValue(elementId.Value, out var o) ? o : new OverrideGraphicSettings());

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Document.CheckModifiable();
            _overrides[elementId.Value] = new OverrideGraphicSettings(overrideGraphicSettings);
        }
    }

    public class View3D : View
    {
        public View3D(Document document, string name) : base(document, name) { }

        /// <summary>Host side: where the camera is.</summary>
        public ViewOrientation3D Orientation { get; set; } = new ViewOrientation3D(new XYZ(-1, 1, 2).Normalize(), new XYZ(-1, 1, -1).Normalize());

        public ViewOrientation3D GetOrientation() => Orientation;
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ upDirection, XYZ forwardDirection)
        {
            UpDirection = upDirection; ForwardDirection = forwardDirection;
        }

        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class ViewPlan : View
    {
        public ViewPlan(Document document, string name, Level level) : base(document, name)
        {
            LevelId = level?.Id ?? ElementId.InvalidElementId;
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid => true;
    }

    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other) { Copy(other); }

        public Color ProjectionLineColor { get; private set; }
        public int ProjectionLineWeight { get; private set; } = -1;
        public Color CutLineColor { get; private set; }
        public int CutLineWeight { get; private set; } = -1;
        public Color SurfaceForegroundPatternColor { get; private set; }
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public int Transparency { get; private set; }
        public bool Halftone { get; private set; }

        private void Copy(OverrideGraphicSettings o)
        {
            ProjectionLineColor = o.ProjectionLineColor; ProjectionLineWeight = o.ProjectionLineWeight;
            CutLineColor = o.CutLineColor; CutLineWeight = o.CutLineWeight;
            SurfaceForegroundPatternColor = o.SurfaceForegroundPatternColor; SurfaceForegroundPatternId = o.SurfaceForegroundPatternId;
            Transparency = o.Transparency; Halftone = o.Halftone;
        }

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineWeight(int weight) { CutLineWeight = weight; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { Transparency = transparency; return this; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
    }

    public class FillPattern
    {
        public FillPattern(string name, bool isSolidFill) { Name = name; IsSolidFill = isSolidFill; }
        internal string Name { get; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;
        public FillPatternElement(Document document, FillPattern pattern) : base(document, pattern.Name) { _pattern = pattern; }
        public FillPattern GetFillPattern() => _pattern;
    }

    public class GraphicsStyle : Element
    {
        public GraphicsStyle(Document document, string name, Category graphicsStyleCategory) : base(document, name)
        {
            GraphicsStyleCategory = graphicsStyleCategory;
        }

        public Category GraphicsStyleCategory { get; }
    }

    public class Material : Element
    {
        private Material(Document document, string name) : base(document, name) { }

        public Color Color { get; set; } = new Color(127, 127, 127);
        public int Transparency { get; set; }

        public static ElementId Create(Document document, string name)
        {
            document.CheckModifiable();
            if (document.Elements.OfType<Material>().Any(m => m.Name == name))
                throw new ArgumentException($"A material named {name} already exists.", nameof(name));
            return new Material(document, name).Id;
        }
    }

    public class HostObject : Element
    {
        public HostObject(Document document, string name, Category category) : base(document, name, category) { }
    }

    public class Wall : HostObject
    {
        public Wall(Document document, string name) : base(document, name, new Category(BuiltInCategory.OST_Walls)) { }
    }

    public class CeilingAndFloor : HostObject
    {
        public CeilingAndFloor(Document document, string name, Category category) : base(document, name, category) { }
    }

    /// <summary>Host side: a floor of the given type on a level; its faces go in <see cref="Element.Geometry"/>.</summary>
    public class Floor : CeilingAndFloor
    {
        public Floor(Document document, FloorType floorType, Level level) : base(document, floorType.Name, new Category(BuiltInCategory.OST_Floors))
        {
            _typeId = floorType.Id;
            LevelId = level.Id;
        }
    }

    public class HostObjAttributes : ElementType
    {
        public HostObjAttributes(Document document, string name, Category category) : base(document, name, category) { }
    }

    public class FloorType : HostObjAttributes
    {
        public FloorType(Document document, string name, CompoundStructure structure) : base(document, name, new Category(BuiltInCategory.OST_Floors))
        {
            Structure = structure;
        }

        internal CompoundStructure Structure { get; }
        public CompoundStructure GetCompoundStructure() => Structure;
    }

    /// <summary>Host side: the layers of a floor type, here only their total width.</summary>
    public class CompoundStructure
    {
        private readonly double _width;
        public CompoundStructure(double width) { _width = width; }
        public double GetWidth() => _width;
    }

    public class Opening : Element
    {
        internal Opening(Document document, Level bottom, Level top) : base(document, "Shaft Opening", new Category(BuiltInCategory.OST_ShaftOpening))
        {
            LevelId = bottom.Id;
            AddParameter("Base Constraint", bottom.Id);
            AddParameter("Top Constraint", top.Id);
        }
    }

    public class RevitLinkInstance : Instance
    {
        public RevitLinkInstance(Document document, string name, Transform placement) : base(document, name)
        {
            _frame = new Transform(placement);
        }
    }

    /// <summary>The project information element every document has.</summary>
    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document document) : base(document, "Project Information", new Category(BuiltInCategory.OST_ProjectInformation)) { }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}
