// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API): geometry values.
// Internal length unit: feet. Angles: radians.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Geometry values for the Revit API, in feet and radians: vectors and transforms, plus lines,
    /// arcs and polygon-faced prisms that callers can measure, move, project onto and walk as point
    /// lists.
    /// </summary>
    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator *(double s, XYZ a) => a * s;
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);

        public XYZ Add(XYZ other) => this + other;
        public XYZ Subtract(XYZ other) => this - other;
        public XYZ Multiply(double s) => this * s;
        public XYZ Negate() => -this;
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZeroLength() => GetLength() < 1e-9;
        public XYZ Normalize() { var l = GetLength(); return l < 1e-15 ? Zero : this / l; }
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) =>
            Math.Abs(X - o.X) <= tolerance && Math.Abs(Y - o.Y) <= tolerance && Math.Abs(Z - o.Z) <= tolerance;

        /// <summary>Angle between the two vectors, 0..π.</summary>
        public double AngleTo(XYZ o)
        {
            var d = Normalize().DotProduct(o.Normalize());
            return Math.Acos(Math.Max(-1, Math.Min(1, d)));
        }

        /// <summary>Counter-clockwise angle from this vector to <paramref name="right"/> seen along <paramref name="normal"/>, 0..2π.</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            var n = normal.Normalize();
            var a = this - n * DotProduct(n);
            var b = right - n * right.DotProduct(n);
            var angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public override string ToString() => $"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})";
    }

    public class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator *(UV a, double s) => new UV(a.U * s, a.V * s);
        public override string ToString() => $"({U:0.000000000}, {V:0.000000000})";
    }

    /// <summary>Affine transform: world = Origin + x*BasisX + y*BasisY + z*BasisZ.</summary>
    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        private Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        internal double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        internal bool HasReflection => Determinant < 0;

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var k = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var t = new Transform(XYZ.Zero, Rotate(XYZ.BasisX), Rotate(XYZ.BasisY), Rotate(XYZ.BasisZ));
            t.Origin = origin - t.OfVector(origin);
            return t;
        }

        internal static Transform CreateReflection(Plane plane)
        {
            var n = plane.Normal.Normalize();
            XYZ Reflect(XYZ v) => v - n * (2 * v.DotProduct(n));
            var t = new Transform(XYZ.Zero, Reflect(XYZ.BasisX), Reflect(XYZ.BasisY), Reflect(XYZ.BasisZ));
            t.Origin = plane.Origin - t.OfVector(plane.Origin);
            return t;
        }

        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;

        /// <summary>this * right: applies right first, then this.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public Transform Inverse
        {
            get
            {
                var det = Determinant;
                // Rows of the inverse 3x3 matrix are the cross products of the columns divided by the determinant.
                var r0 = BasisY.CrossProduct(BasisZ) / det;
                var r1 = BasisZ.CrossProduct(BasisX) / det;
                var r2 = BasisX.CrossProduct(BasisY) / det;
                var x = new XYZ(r0.X, r1.X, r2.X);
                var y = new XYZ(r0.Y, r1.Y, r2.Y);
                var z = new XYZ(r0.Z, r1.Z, r2.Z);
                var inv = new Transform(XYZ.Zero, x, y, z);
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }
    }

    public class Plane
    {
        private Plane(XYZ normal, XYZ origin) { Normal = normal.Normalize(); Origin = origin; }

        public XYZ Normal { get; }
        public XYZ Origin { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        /// <summary>Places Min and Max (box coordinates) in the model; the stand-in's boxes are axis-aligned, so identity.</summary>
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        internal XYZ MinimumPoint { get; }
        internal XYZ MaximumPoint { get; }

        internal bool Intersects(Outline o, double tolerance) =>
            MinimumPoint.X <= o.MaximumPoint.X + tolerance && o.MinimumPoint.X <= MaximumPoint.X + tolerance &&
            MinimumPoint.Y <= o.MaximumPoint.Y + tolerance && o.MinimumPoint.Y <= MaximumPoint.Y + tolerance &&
            MinimumPoint.Z <= o.MaximumPoint.Z + tolerance && o.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public abstract class GeometryObject : APIObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

        /// <summary>A copy moved by <paramref name="t"/> whose faces refer to <paramref name="owner"/>.</summary>
        internal abstract GeometryObject Transformed(Transform t, Element owner);

        internal abstract IEnumerable<XYZ> Points();
    }

    /// <summary>A point geometry object; the callers only name the type (in a using alias).</summary>
    public class Point : GeometryObject
    {
        private Point() { }
        internal override GeometryObject Transformed(Transform t, Element owner) => this;
        internal override IEnumerable<XYZ> Points() => Array.Empty<XYZ>();
    }

    public abstract class Curve : GeometryObject
    {
        internal abstract bool IsBound { get; }
        public abstract double Length { get; }

        /// <summary>Raw parameters of the two ends.</summary>
        protected abstract double Start { get; }
        protected abstract double End { get; }
        protected abstract XYZ PointAt(double raw);
        protected abstract XYZ DerivativeAt(double raw, int order);

        internal double GetEndParameter(int index) => index == 0 ? Start : End;

        public XYZ GetEndPoint(int index)
        {
            if (!IsBound) throw new InvalidOperationException("The curve is unbound.");
            if (index != 0 && index != 1) throw new ArgumentOutOfRangeException(nameof(index));
            return PointAt(index == 0 ? Start : End);
        }

        private double Raw(double parameter, bool normalized) => normalized ? Start + parameter * (End - Start) : parameter;

        public XYZ Evaluate(double parameter, bool normalized) => PointAt(Raw(parameter, normalized));

        /// <summary>Origin: the point; BasisX, BasisY, BasisZ: first, second and third derivatives.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var raw = Raw(parameter, normalized);
            var t = Transform.Identity;
            t.Origin = PointAt(raw);
            t.BasisX = DerivativeAt(raw, 1);
            t.BasisY = DerivativeAt(raw, 2);
            t.BasisZ = DerivativeAt(raw, 3);
            return t;
        }

        public abstract Curve CreateTransformed(Transform transform);
        public abstract IntersectionResult Project(XYZ point);
        internal abstract IList<XYZ> Tessellate();

        internal override GeometryObject Transformed(Transform t, Element owner)
        {
            var c = CreateTransformed(t);
            c.GraphicsStyleId = GraphicsStyleId;
            return c;
        }

        internal override IEnumerable<XYZ> Points() => IsBound ? Tessellate() : Array.Empty<XYZ>();
    }

    public class Line : Curve
    {
        private readonly bool _bound;
        private readonly double _length;

        private Line(XYZ origin, XYZ direction, double length, bool bound)
        {
            Origin = origin; Direction = direction.Normalize(); _length = length; _bound = bound;
        }

        /// <summary>Start point of a bound line; the given origin of an unbound one.</summary>
        public XYZ Origin { get; }
        public XYZ Direction { get; }
        internal override bool IsBound => _bound;
        public override double Length => _bound ? _length : double.PositiveInfinity;
        protected override double Start => 0;
        protected override double End => _bound ? _length : double.PositiveInfinity;

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            var length = endpoint1.DistanceTo(endpoint2);
            if (length < 1e-9) throw new ArgumentException("The points are too close to each other.");
            return new Line(endpoint1, endpoint2 - endpoint1, length, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.IsZeroLength()) throw new ArgumentException("The direction is zero length.");
            return new Line(origin, direction, 0, false);
        }

        protected override XYZ PointAt(double raw) => Origin + Direction * raw;
        protected override XYZ DerivativeAt(double raw, int order) => order == 1 ? Direction : XYZ.Zero;

        public override Curve CreateTransformed(Transform t) =>
            _bound ? CreateBound(t.OfPoint(Origin), t.OfPoint(PointAt(_length))) : CreateUnbound(t.OfPoint(Origin), t.OfVector(Direction));

        public override IntersectionResult Project(XYZ point)
        {
            var raw = (point - Origin).DotProduct(Direction);
            if (_bound) raw = Math.Max(0, Math.Min(_length, raw));
            var p = PointAt(raw);
            return new IntersectionResult { XYZPoint = p, Parameter = raw, Distance = p.DistanceTo(point) };
        }

        internal override IList<XYZ> Tessellate() => new List<XYZ> { Origin, PointAt(_length) };
    }

    public class Arc : Curve
    {
        private readonly double _start, _end;

        private Arc(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis)
        {
            Center = center; Radius = radius; _start = start; _end = end;
            XDirection = xAxis.Normalize();
            YDirection = yAxis.Normalize();
        }

        public XYZ Center { get; }
        private double Radius { get; }
        private XYZ XDirection { get; }
        private XYZ YDirection { get; }
        internal override bool IsBound => true;
        public override double Length => Radius * (_end - _start);
        protected override double Start => _start;
        protected override double End => _end;

        /// <summary>
        /// Any radius, angle order and pair of axes is accepted here, and the axes are only
        /// normalized; Revit's Arc.Create throws for axes that are not unit length or not
        /// orthogonal.
        /// </summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);

        private double AngleOf(XYZ p)
        {
            var d = p - Center;
            var a = Math.Atan2(d.DotProduct(YDirection), d.DotProduct(XDirection));
            return a < 0 ? a + 2 * Math.PI : a;
        }

        protected override XYZ PointAt(double raw) => Center + XDirection * (Radius * Math.Cos(raw)) + YDirection * (Radius * Math.Sin(raw));

        protected override XYZ DerivativeAt(double raw, int order)
        {
            // d^n/dt^n of (cos t, sin t) = (cos(t + nπ/2), sin(t + nπ/2))
            var t = raw + order * Math.PI / 2;
            return XDirection * (Radius * Math.Cos(t)) + YDirection * (Radius * Math.Sin(t));
        }

        public override Curve CreateTransformed(Transform t) =>
            new Arc(t.OfPoint(Center), Radius, _start, _end, t.OfVector(XDirection), t.OfVector(YDirection));

        public override IntersectionResult Project(XYZ point)
        {
            var a = AngleOf(point);
            if (a < _start || a > _end)
            {
                var aPlus = a + 2 * Math.PI;
                if (aPlus >= _start && aPlus <= _end) a = aPlus;
                else a = PointAt(_start).DistanceTo(point) <= PointAt(_end).DistanceTo(point) ? _start : _end;
            }
            var p = PointAt(a);
            return new IntersectionResult { XYZPoint = p, Parameter = a, Distance = p.DistanceTo(point) };
        }

        internal override IList<XYZ> Tessellate()
        {
            var n = Math.Max(2, (int)Math.Ceiling((_end - _start) / (Math.PI / 18)));
            return Enumerable.Range(0, n + 1).Select(i => PointAt(_start + (_end - _start) * i / n)).ToList();
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new();

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }

        /// <summary>
        /// Curves are added with no check that each one starts where the previous one ended;
        /// Revit's CurveLoop.Create and Append throw for a curve that is not contiguous with the
        /// loop.
        /// </summary>
        public void Append(Curve curve) => _curves.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : System.Collections.IEnumerable
    {
        private readonly List<Curve> _curves = new();
        public int Size => _curves.Count;
        public void Append(Curve curve) => _curves.Add(curve);
        public System.Collections.IEnumerator GetEnumerator() => _curves.GetEnumerator();
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal override GeometryObject Transformed(Transform t, Element owner) => new GeometryElement(_objects.Select(o => o.Transformed(t, owner)));
        internal override IEnumerable<XYZ> Points() => _objects.SelectMany(o => o.Points());
    }

    /// <summary>A family instance's geometry: the symbol's geometry placed by <see cref="Transform"/>.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly List<GeometryObject> _symbolGeometry;
        private readonly Element _owner;

        internal GeometryInstance(IEnumerable<GeometryObject> symbolGeometry, Transform transform, Element owner)
        {
            _symbolGeometry = symbolGeometry.ToList(); Transform = transform; _owner = owner;
        }

        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => new GeometryElement(_symbolGeometry.Select(o => o.Transformed(Transform.Identity, _owner)));
        public GeometryElement GetInstanceGeometry() => new GeometryElement(_symbolGeometry.Select(o => o.Transformed(Transform, _owner)));

        internal override GeometryObject Transformed(Transform t, Element owner) => new GeometryInstance(_symbolGeometry, t.Multiply(Transform), owner ?? _owner);
        internal override IEnumerable<XYZ> Points() => _symbolGeometry.SelectMany(o => o.Points()).Select(Transform.OfPoint);
    }

    public class Solid : GeometryObject
    {
        internal Solid(IEnumerable<Face> faces, IEnumerable<Edge> edges, double volume)
        {
            Faces = new FaceArray(faces); Edges = new EdgeArray(edges); Volume = volume;
        }

        public FaceArray Faces { get; }
        public EdgeArray Edges { get; }
        public double Volume { get; }

        internal override GeometryObject Transformed(Transform t, Element owner) =>
            new Solid(Faces.Cast<Face>().Select(f => (Face)f.Transformed(t, owner)), Edges.Cast<Edge>().Select(e => (Edge)e.Transformed(t, owner)), Volume * Math.Abs(t.Determinant))
            { GraphicsStyleId = GraphicsStyleId };

        internal override IEnumerable<XYZ> Points() => Faces.Cast<Face>().SelectMany(f => f.Points());
    }

    public class FaceArray : System.Collections.IEnumerable
    {
        private readonly List<Face> _faces;
        internal FaceArray(IEnumerable<Face> faces) { _faces = faces.ToList(); }
        public int Size => _faces.Count;
        public System.Collections.IEnumerator GetEnumerator() => _faces.GetEnumerator();
    }

    public class EdgeArray : System.Collections.IEnumerable
    {
        private readonly List<Edge> _edges;
        internal EdgeArray(IEnumerable<Edge> edges) { _edges = edges.ToList(); }
        public int Size => _edges.Count;
        public System.Collections.IEnumerator GetEnumerator() => _edges.GetEnumerator();
    }

    public class Edge : GeometryObject
    {
        private readonly Curve _curve;
        public Edge(Curve curve) { _curve = curve; }
        public Curve AsCurve() => _curve.CreateTransformed(Transform.Identity);
        internal override GeometryObject Transformed(Transform t, Element owner) => new Edge(_curve.CreateTransformed(t)) { GraphicsStyleId = GraphicsStyleId };
        internal override IEnumerable<XYZ> Points() => _curve.Tessellate();
    }

    public abstract class Face : GeometryObject
    {
        private static int _lastTag;

        /// <summary>Same for a face and every moved copy of it, so references to it compare equal.</summary>
        internal int Tag { get; set; } = Interlocked.Increment(ref _lastTag);
        internal Element Owner { get; set; }
        public Reference Reference => Owner == null ? null : new Reference(Owner, null, this) { ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_SURFACE };
        public abstract XYZ Evaluate(UV point);
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract bool IsInside(UV point);
        public abstract IntersectionResult Project(XYZ point);
    }

    /// <summary>A flat polygonal face; UV coordinates run along XVector and YVector from Origin.</summary>
    public class PlanarFace : Face
    {
        private readonly List<XYZ> _outline;

        /// <summary>Face bounded by the polygon <paramref name="outline"/>; <paramref name="normal"/> points out of the solid.</summary>
        public PlanarFace(IEnumerable<XYZ> outline, XYZ normal)
        {
            _outline = outline.ToList();
            FaceNormal = normal.Normalize();
            Origin = _outline[0];
            var x = _outline.Skip(1).Select(p => p - Origin).FirstOrDefault(v => !v.IsZeroLength()) ?? XYZ.BasisX;
            XVector = (x - FaceNormal * x.DotProduct(FaceNormal)).Normalize();
            YVector = FaceNormal.CrossProduct(XVector);
        }

        public XYZ Origin { get; }
        public XYZ FaceNormal { get; }
        private XYZ XVector { get; }
        private XYZ YVector { get; }

        private UV ToUV(XYZ p) { var d = p - Origin; return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }

        public override XYZ Evaluate(UV point) => Origin + XVector * point.U + YVector * point.V;

        public override BoundingBoxUV GetBoundingBox()
        {
            var uv = _outline.Select(ToUV).ToList();
            return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
        }

        public override bool IsInside(UV point)
        {
            var uv = _outline.Select(ToUV).ToList();
            bool inside = false;
            for (int i = 0, j = uv.Count - 1; i < uv.Count; j = i++)
            {
                var a = uv[i]; var b = uv[j];
                if (OnSegment(point, a, b)) return true;
                if ((a.V > point.V) != (b.V > point.V) && point.U < (b.U - a.U) * (point.V - a.V) / (b.V - a.V) + a.U)
                    inside = !inside;
            }
            return inside;
        }

        private static bool OnSegment(UV p, UV a, UV b)
        {
            var cross = (b.U - a.U) * (p.V - a.V) - (b.V - a.V) * (p.U - a.U);
            if (Math.Abs(cross) > 1e-9) return false;
            return p.U >= Math.Min(a.U, b.U) - 1e-9 && p.U <= Math.Max(a.U, b.U) + 1e-9 && p.V >= Math.Min(a.V, b.V) - 1e-9 && p.V <= Math.Max(a.V, b.V) + 1e-9;
        }

        /// <summary>The nearest point of the plane, or null when it falls outside the face.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            var uv = ToUV(point);
            if (!IsInside(uv)) return null;
            var p = Evaluate(uv);
            return new IntersectionResult { XYZPoint = p, UVPoint = uv, Distance = p.DistanceTo(point) };
        }

        internal override GeometryObject Transformed(Transform t, Element owner)
        {
            return new PlanarFace(_outline.Select(t.OfPoint), t.OfVector(FaceNormal)) { Owner = owner ?? Owner, GraphicsStyleId = GraphicsStyleId, Tag = Tag };
        }

        internal override IEnumerable<XYZ> Points() => _outline;
    }

    public class SolidOptions
    {
        /// <summary>
        /// The materialId argument is dropped in this stub; in Revit, SolidOptions keeps it as
        /// MaterialId and it becomes the material of the new solid's faces.
        /// </summary>
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { GraphicsStyleId = graphicsStyleId; }
        internal ElementId GraphicsStyleId { get; }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>A prism: the first loop (curves tessellated to a polygon) swept by <paramref name="extrusionDist"/> along <paramref name="extrusionDir"/>.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            // Loops after the first are ignored, so they make no holes, and each arc becomes flat
            // facets from its tessellation; Revit cuts the inner loops out of the profile and
            // gives curved profile edges curved side faces.
            var loop = profileLoops.First();
            var bottom = new List<XYZ>();
            foreach (var c in loop)
            {
                var pts = c.Tessellate();
                bottom.AddRange(pts.Take(pts.Count - 1));
            }
            var shift = extrusionDir.Normalize() * extrusionDist;
            var top = bottom.Select(p => p + shift).ToList();

            var planeNormal = XYZ.Zero;
            for (int i = 0; i < bottom.Count; i++)
                planeNormal += (bottom[i] - bottom[0]).CrossProduct(bottom[(i + 1) % bottom.Count] - bottom[0]);
            var area = planeNormal.GetLength() / 2;
            planeNormal = planeNormal.Normalize();
            if (planeNormal.DotProduct(shift) < 0) planeNormal = planeNormal.Negate();
            var centre = bottom.Aggregate(XYZ.Zero, (a, p) => a + p) / bottom.Count + shift / 2;

            var faces = new List<Face> { new PlanarFace(bottom, planeNormal.Negate()), new PlanarFace(top, planeNormal) };
            var edges = new List<Edge>();
            for (int i = 0; i < bottom.Count; i++)
            {
                var a = bottom[i]; var b = bottom[(i + 1) % bottom.Count];
                var n = (b - a).CrossProduct(shift).Normalize();
                if (n.DotProduct((a + b) / 2 + shift / 2 - centre) < 0) n = n.Negate();
                faces.Add(new PlanarFace(new[] { a, b, b + shift, a + shift }, n));
                edges.Add(new Edge(Line.CreateBound(a, b)));
                edges.Add(new Edge(Line.CreateBound(a + shift, b + shift)));
                edges.Add(new Edge(Line.CreateBound(a, a + shift)));
            }
            return new Solid(faces, edges, area * Math.Abs(planeNormal.DotProduct(shift)));
        }

        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options)
        {
            var solid = CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist);
            solid.GraphicsStyleId = options?.GraphicsStyleId ?? ElementId.InvalidElementId;
            return solid;
        }
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) => (Solid)solid.Transformed(transform, null);
    }
}
