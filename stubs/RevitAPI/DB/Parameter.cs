// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API): parameters,
// definitions and shared-parameter bindings.
namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ELEM_CATEGORY_PARAM = -1000001,
        RBS_CABLETRAY_RELATED_BOARD_TRANSITION_PARAM,
        RBS_CABLETRAY_RELATED_RACEWAY_TRANSITION_PARAM,
        RBS_CABLETRAY_WIDTH_PARAM,
        RBS_CABLETRAY_HEIGHT_PARAM,
    }

    public abstract class Definition
    {
        protected Definition(string name, ForgeTypeId dataType) { Name = name; DataType = dataType ?? new ForgeTypeId(string.Empty); }
        public string Name { get; }
        internal ForgeTypeId DataType { get; }
        public ForgeTypeId GetDataType() => DataType;
    }

    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name, ForgeTypeId dataType, BuiltInParameter builtInParameter) : base(name, dataType)
        {
            BuiltInParameter = builtInParameter;
        }

        public BuiltInParameter BuiltInParameter { get; }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(ExternalDefinitionCreationOptions options) : base(options.Name, options.Type) { GUID = options.GUID; }
        public Guid GUID { get; }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; } = Guid.NewGuid();
    }

    public class Parameter : APIObject
    {
        /// <summary>Host side: a parameter named <paramref name="name"/>; <paramref name="dataType"/> SpecTypeId.Length makes AsValueString show millimetres.</summary>
        public Parameter(string name, StorageType storageType, ForgeTypeId dataType = null, BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
            : this(new InternalDefinition(name, dataType, builtInParameter), storageType) { }

        internal Parameter(Definition definition, StorageType storageType) { Definition = definition; StorageType = storageType; }

        internal static Parameter ForValue(string name, object value, ForgeTypeId dataType, BuiltInParameter builtInParameter)
        {
            var storage = value switch
            {
                double or float => StorageType.Double,
                int or bool or long => StorageType.Integer,
                ElementId => StorageType.ElementId,
                _ => StorageType.String,
            };
            var p = new Parameter(name, storage, dataType, builtInParameter);
            p.Value = value switch { float f => (double)f, bool b => b ? 1 : 0, long l => (int)l, _ => value };
            return p;
        }

        /// <summary>The stored value: double, int, string or ElementId; null when it has none.</summary>
        internal object Value { get; set; }
        internal BuiltInParameter BuiltInParameter => (Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;

        public Definition Definition { get; }
        public Element Element { get; internal set; }
        public StorageType StorageType { get; }
        /// <summary>
        /// Revit gives a shared or project parameter the id of its ParameterElement; this stub
        /// hashes the definition name instead, and .NET string hashes change from one process run
        /// to the next, so these ids differ between runs.
        /// </summary>
        public ElementId Id => BuiltInParameter != BuiltInParameter.INVALID ? new ElementId(BuiltInParameter) : new ElementId(Definition.Name.GetHashCode());
        public bool HasValue => Value != null;

        /// <summary>Host side: read-only parameters refuse Set.</summary>
        public bool IsReadOnly { get; set; }

        public double AsDouble() => Value is double d ? d : 0;
        public int AsInteger() => Value is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? Value as string : null;
        public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>The value as shown to the user: lengths in millimetres, element ids as the element's name.</summary>
        public string AsValueString()
        {
            if (!HasValue) return null;
            switch (StorageType)
            {
                case StorageType.Double:
                    var d = AsDouble();
                    // Revit formats the value by the document's unit settings; this stub always
                    // turns lengths into millimetres and prints the number rounded to six decimals
                    // in the invariant culture.
                    if (Definition.GetDataType() == SpecTypeId.Length) d = UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.Millimeters);
                    return Math.Round(d, 6).ToString(System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.Integer:
                    return AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var id = AsElementId();
                    return Element?.Document.GetElement(id)?.Name ?? (id == ElementId.InvalidElementId ? null : id.ToString());
                default:
                    return AsString();
            }
        }

        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

        private bool SetValue(StorageType storageType, object value)
        {
            Element?.Document.CheckModifiable();
            // Revit throws InvalidOperationException when a read-only parameter is set; this stub
            // returns false instead, just as it does for a storage type that does not match.
            if (IsReadOnly || storageType != StorageType) return false;
            Value = value;
            return true;
        }

        internal Parameter Copy() => new Parameter(Definition, StorageType) { Value = Value, IsReadOnly = IsReadOnly };
    }

    public class ParameterSet : System.Collections.IEnumerable
    {
        private readonly List<Parameter> _parameters;
        internal ParameterSet(IEnumerable<Parameter> parameters) { _parameters = parameters.ToList(); }
        public int Size => _parameters.Count;
        public bool IsEmpty => _parameters.Count == 0;
        public System.Collections.IEnumerator GetEnumerator() => _parameters.GetEnumerator();
    }

    public class DefinitionFile
    {
        public DefinitionGroups Groups { get; } = new();
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _groups = new();

        public DefinitionGroup Create(string name)
        {
            var group = new DefinitionGroup(name);
            _groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new();
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _definitions = new();

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            var definition = new ExternalDefinition(options);
            _definitions.Add(definition);
            return definition;
        }

        public IEnumerator<Definition> GetEnumerator() => _definitions.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : System.Collections.IEnumerable
    {
        private readonly List<Category> _categories = new();
        public bool Insert(Category category) { _categories.Add(category); return true; }
        internal bool Contains(Category category) => _categories.Any(c => c.BuiltInCategory == category.BuiltInCategory);
        public System.Collections.IEnumerator GetEnumerator() => _categories.GetEnumerator();
    }

    public abstract class Binding : APIObject { }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        internal CategorySet Categories { get; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>Binding a definition gives every element of the bound categories an empty parameter of it.</summary>
    public class BindingMap
    {
        private readonly Document _document;
        private readonly Dictionary<Definition, Binding> _bindings = new();
        internal BindingMap(Document document) { _document = document; }

        public bool Insert(Definition definition, Binding binding)
        {
            _document.CheckModifiable();
            if (_bindings.ContainsKey(definition) || binding is not ElementBinding eb) return false;
            _bindings[definition] = binding;
            var type = definition.GetDataType();
            var storage = type == SpecTypeId.String.Text ? StorageType.String : type == SpecTypeId.Int.Integer ? StorageType.Integer : StorageType.Double;
            // Revit also gives the parameter to elements of these categories that are created
            // after the binding; this stub adds it only to the elements present at the call.
            foreach (var element in _document.Elements.Where(e => e.Category != null && eb.Categories.Contains(e.Category)).ToList())
                element._parameters.Add(new Parameter(definition, storage) { Element = element });
            return true;
        }
    }
}
