// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API): the
// in-memory document, element creation, deletion and transforms, references and the application.
using System.Reflection;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An in-memory model: elements in creation order, looked up by id. API changes need an open
    /// transaction; elements built by the host side (public constructors) do not.
    /// </summary>
    public class Document : IDisposable
    {
        private readonly List<Element> _elements = new();
        private readonly Dictionary<long, Element> _byId = new();
        private long _nextId = 1000;
        internal Transaction OpenTransaction { get; set; }

        public Document(string title = "Project1")
        {
            Title = title;
            Create = new Autodesk.Revit.Creation.Document(this);
            ParameterBindings = new BindingMap(this);
            ProjectInformation = new ProjectInfo(this);
        }

        /// <summary>Host side: family files LoadFamily can load, by full path or by file name; each builds its family (and symbols) in the document.</summary>
        public static Dictionary<string, Func<Document, Family>> FamilyFiles { get; } = new(StringComparer.OrdinalIgnoreCase);

        public string Title { get; set; }
        public View ActiveView { get; set; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; set; } = new();
        public BindingMap ParameterBindings { get; }
        public ProjectInfo ProjectInformation { get; }
        public bool IsModifiable => OpenTransaction != null;

        internal IReadOnlyList<Element> Elements => _elements;
        internal bool Contains(Element element) => element.Id != null && _byId.TryGetValue(element.Id.Value, out var e) && e == element;

        internal void Add(Element element)
        {
            element.Id = new ElementId(_nextId++);
            _elements.Add(element);
            _byId[element.Id.Value] = element;
        }

        internal void CheckModifiable()
        {
            if (OpenTransaction == null)
                throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
        }

        public Element GetElement(ElementId id) => id != null && _byId.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        /// <summary>Deletes the elements and all that depend on them (instances of a deleted type, members of a deleted group...), and disconnects their connectors.</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            CheckModifiable();
            var doomed = new HashSet<Element>();
            foreach (var id in elementIds)
                doomed.Add(GetElement(id) ?? throw new ArgumentException($"Element {id} is not in the document.", nameof(elementIds)));
            for (bool grew = true; grew;)
            {
                grew = false;
                foreach (var e in _elements)
                    if (!doomed.Contains(e) && e.DependsOn(doomed)) grew |= doomed.Add(e);
            }
            foreach (var e in doomed)
            {
                foreach (var c in e._connectors)
                {
                    foreach (var other in c._refs) other._refs.Remove(c);
                    c._refs.Clear();
                }
                _elements.Remove(e);
                _byId.Remove(e.Id.Value);
            }
            return doomed.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Does nothing here, while Revit's Regenerate updates the model after changes. The stub's
        /// elements compute their locations, geometry and boxes from their transforms when they are
        /// read, so calling it is never needed.
        /// </summary>
        public void Regenerate() { }

        /// <summary>Loads a family registered in <see cref="FamilyFiles"/>; false when a family of that file's name is already loaded.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            CheckModifiable();
            family = null;
            var name = System.IO.Path.GetFileNameWithoutExtension(filename);
            if (_elements.OfType<Family>().Any(f => f.Name == name)) return false;
            if (!FamilyFiles.TryGetValue(filename, out var build) && !FamilyFiles.TryGetValue(System.IO.Path.GetFileName(filename), out build))
                throw new Autodesk.Revit.Exceptions.ApplicationException($"Could not load family file {filename}.");
            family = build(this);
            return true;
        }

        public void Dispose() { }

        /// <summary>Records the whole element state; the returned action puts it back.</summary>
        internal Action Snapshot()
        {
            var elements = _elements.ToList();
            var restores = elements.SelectMany(e => e.StateObjects()).Select(StateCopy.Capture).ToList();
            return () =>
            {
                _elements.Clear();
                _byId.Clear();
                foreach (var e in elements) { _elements.Add(e); _byId[e.Id.Value] = e; }
                foreach (var restore in restores) restore();
            };
        }
    }

    /// <summary>Field-by-field copy of an object, collections copied one level deep.</summary>
    internal static class StateCopy
    {
        private static readonly Dictionary<Type, FieldInfo[]> FieldsByType = new();

        private static FieldInfo[] Fields(Type type)
        {
            lock (FieldsByType)
            {
                if (FieldsByType.TryGetValue(type, out var fields)) return fields;
                var all = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    all.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return FieldsByType[type] = all.ToArray();
            }
        }

        private static object Copy(object value) =>
            value is System.Collections.ICollection && value.GetType().IsGenericType ? Activator.CreateInstance(value.GetType(), value) : value;

        public static Action Capture(object target)
        {
            var fields = Fields(target.GetType());
            var values = fields.Select(f => Copy(f.GetValue(target))).ToArray();
            return () => { for (int i = 0; i < fields.Length; i++) fields[i].SetValue(target, Copy(values[i])); };
        }
    }

    public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE, REFERENCE_TYPE_FOREIGN, REFERENCE_TYPE_INSTANCE, REFERENCE_TYPE_CUT_EDGE, REFERENCE_TYPE_MESH, REFERENCE_TYPE_SUBELEMENT }

    /// <summary>
    /// A pick or a geometry reference. Host side: <c>new Reference(element, globalPoint, face)</c> describes
    /// a click on <paramref name="element"/> (on <paramref name="geometryObject"/> when it is a face pick).
    /// </summary>
    public class Reference : APIObject
    {
        public Reference(Element element, XYZ globalPoint = null, GeometryObject geometryObject = null)
        {
            ElementId = element.Id;
            GlobalPoint = globalPoint;
            GeometryObject = geometryObject;
            ElementReferenceType = geometryObject is Face ? ElementReferenceType.REFERENCE_TYPE_SURFACE
                : geometryObject is Curve ? ElementReferenceType.REFERENCE_TYPE_LINEAR : ElementReferenceType.REFERENCE_TYPE_NONE;
        }

        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; set; }
        public ElementReferenceType ElementReferenceType { get; set; }
        internal GeometryObject GeometryObject { get; }

        /// <summary>
        /// The result is the numeric element id, plus the face's tag and SURFACE for a face
        /// reference. Revit builds its stable representation from the element's unique id instead,
        /// so these strings do not match Revit's format.
        /// </summary>
        public string ConvertToStableRepresentation(Document document) =>
            GeometryObject is Face f ? $"{ElementId}:{f.Tag}:SURFACE" : ElementId.ToString();
    }

    public class ElementSet : System.Collections.IEnumerable
    {
        private readonly List<Element> _elements = new();
        public int Size => _elements.Count;
        public bool Insert(Element element) { if (_elements.Contains(element)) return false; _elements.Add(element); return true; }
        public System.Collections.IEnumerator GetEnumerator() => _elements.GetEnumerator();
    }

    public static class ElementTransformUtils
    {
        private static void Apply(Document document, IEnumerable<ElementId> ids, Transform t)
        {
            document.CheckModifiable();
            var elements = ids.Select(id => document.GetElement(id) ?? throw new ArgumentException($"Element {id} is not in the document.")).ToList();
            // A group moves its members; members picked as well must not move twice.
            var moved = new HashSet<ElementId>(elements.OfType<Group>().SelectMany(g => g.GetMemberIds()));
            foreach (var e in elements.Where(e => !moved.Contains(e.Id))) e.ApplyTransform(t);
        }

        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
            Apply(document, new[] { elementToMove }, Transform.CreateTranslation(translation));

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation) =>
            Apply(document, elementsToMove, Transform.CreateTranslation(translation));

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) =>
            Apply(document, new[] { elementToRotate }, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle) =>
            Apply(document, elementsToRotate, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));

        /// <summary>Mirrors the elements in place; the stand-in makes no mirrored copies.</summary>
        public static IList<ElementId> MirrorElements(Document document, ICollection<ElementId> elementsToMirror, Plane plane, bool mirrorCopies)
        {
            if (mirrorCopies) throw new NotSupportedException("The stand-in mirrors elements in place only.");
            Apply(document, elementsToMirror, Transform.CreateReflection(plane));
            return new List<ElementId>();
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    /// <summary>Document.Create: makes new elements in the document.</summary>
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;
        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        private FamilyInstance Place(FamilySymbol symbol, Transform placement, StructuralType structuralType)
        {
            _document.CheckModifiable();
            if (!symbol.IsActive) throw new ArgumentException("The symbol is not active.", nameof(symbol));
            return new FamilyInstance(symbol, placement) { StructuralType = structuralType };
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Place(symbol, Transform.CreateTranslation(location), structuralType);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            var fi = Place(symbol, Transform.CreateTranslation(location), structuralType);
            fi.LevelId = level?.Id ?? ElementId.InvalidElementId;
            return fi;
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType)
        {
            var fi = Place(symbol, Transform.CreateTranslation(location), structuralType);
            fi.Host = host;
            fi.LevelId = host?.LevelId ?? ElementId.InvalidElementId;
            return fi;
        }

        /// <summary>Face-based placement on a planar face: local Z along the face normal, local X along <paramref name="referenceDirection"/>.</summary>
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            var face = reference.GeometryObject as PlanarFace ?? throw new ArgumentException("The reference is not a planar face.", nameof(reference));
            var z = face.FaceNormal;
            var x = (referenceDirection - z * referenceDirection.DotProduct(z)).Normalize();
            var t = Transform.Identity;
            t.Origin = location; t.BasisX = x; t.BasisY = z.CrossProduct(x); t.BasisZ = z;
            var fi = Place(symbol, t, StructuralType.NonStructural);
            fi.Host = face.Owner;
            return fi;
        }

        /// <summary>
        /// The sketch plane argument is ignored and the curve is stored as given. Revit places the
        /// curve on that sketch plane and rejects a curve that does not lie in it.
        /// </summary>
        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            _document.CheckModifiable();
            return new ModelCurve(_document, geometryCurve);
        }

        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            _document.CheckModifiable();
            if (elementIds.Count == 0) throw new ArgumentException("A group needs members.", nameof(elementIds));
            return new Group(_document, elementIds);
        }

        /// <summary>
        /// The profile argument is ignored. The opening gets no shape from it, only its levels and
        /// the two constraint parameters.
        /// </summary>
        public Opening NewOpening(Level bottomLevel, Level topLevel, CurveArray profile)
        {
            _document.CheckModifiable();
            return new Opening(_document, bottomLevel, topLevel);
        }
    }

    /// <summary>Application.Create.</summary>
    public class Application
    {
        internal Application() { }
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    /// <summary>The Revit application. Host side: Username and version are settable.</summary>
    public class Application
    {
        private readonly Dictionary<string, DefinitionFile> _sharedParameterFiles = new();

        public string Username { get; set; } = "user";
        public string VersionNumber { get; set; } = "2025";
        public string SharedParametersFilename { get; set; } = string.Empty;
        public Autodesk.Revit.Creation.Application Create { get; } = new();
        internal Dictionary<Guid, Autodesk.Revit.UI.DockablePane> DockablePanes { get; } = new();

        /// <summary>The shared parameter file named by SharedParametersFilename (kept in memory); null when none is set.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename)) return null;
            if (!_sharedParameterFiles.TryGetValue(SharedParametersFilename, out var file))
                _sharedParameterFiles[SharedParametersFilename] = file = new DefinitionFile();
            return file;
        }
    }

    /// <summary>The application as seen during OnStartup.</summary>
    public class ControlledApplication
    {
        internal ControlledApplication(Application application) { Application = application; }
        internal Application Application { get; }
        public string VersionNumber => Application.VersionNumber;
    }
}
