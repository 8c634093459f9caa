// Stand-in for the host's geometry kernel (Rhino.Geometry): plain value types and the mesh and
// Brep operations the plug-in calls, computed for real.
using System.Drawing;

namespace Rhino
{
    public static class RhinoMath
    {
        /// <summary>The kernel's marker for an unset number.</summary>
        public const double UnsetValue = -1.23432101234321e+308;
    }
}

namespace Rhino.Geometry
{
    public struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector3f
    {
        public float X, Y, Z;
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public bool Unitize()
        {
            double len = Math.Sqrt(X * X + Y * Y + Z * Z);
            if (len <= 0) return false;
            X = (float)(X / len); Y = (float)(Y / len); Z = (float)(Z / len);
            return true;
        }
    }

    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }

        public double DistanceTo(Point3d other) => (this - other).Length;

        public static implicit operator Point3d(Point3f p) => new(p);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d YAxis => new(0, 1, 0);
        public static Vector3d ZAxis => new(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Scales to unit length; false (and unchanged) for a zero vector.</summary>
        public bool Unitize()
        {
            double len = Length;
            if (len <= 0 || double.IsNaN(len)) return false;
            X /= len; Y /= len; Z /= len;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static implicit operator Vector3d(Vector3f v) => new(v.X, v.Y, v.Z);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d v, double d) => new(v.X * d, v.Y * d, v.Z * d);
        public static Vector3d operator *(double d, Vector3d v) => v * d;
        public static Vector3d operator /(Vector3d v, double d) => new(v.X / d, v.Y / d, v.Z / d);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Plane
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            xDirection.Unitize();
            var z = Vector3d.CrossProduct(xDirection, yDirection);
            z.Unitize();
            var y = Vector3d.CrossProduct(z, xDirection);
            Origin = origin; XAxis = xDirection; YAxis = y; ZAxis = z;
        }

        public Plane(Point3d origin, Vector3d normal)
        {
            normal.Unitize();
            var helper = Math.Abs(normal.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
            var x = Vector3d.CrossProduct(helper, normal);
            x.Unitize();
            Origin = origin; XAxis = x; YAxis = Vector3d.CrossProduct(normal, x); ZAxis = normal;
        }

        public static Plane WorldXY => new(new Point3d(0, 0, 0), Vector3d.XAxis, Vector3d.YAxis);
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
    }

    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(IEnumerable<Point3d> points) : this(Empty.Min, Empty.Max)
        {
            foreach (var p in points) Union(new BoundingBox(p, p));
        }

        public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new(new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue),
                                               new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue));

        public bool IsValid => Min.X != RhinoMath.UnsetValue && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public Vector3d Diagonal => Max - Min;

        public void Union(BoundingBox other) => this = Union(this, other);

        /// <summary>The box holding both; an invalid box contributes nothing.</summary>
        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid) return b;
            if (!b.IsValid) return a;
            return new BoundingBox(
                new Point3d(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                new Point3d(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));
        }
    }

    public struct Ray3d
    {
        public Point3d Position { get; }
        public Vector3d Direction { get; }
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
    }

    public struct Sphere
    {
        public Point3d Center { get; }
        public double Radius { get; }
        public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
    }

    public abstract class GeometryBase : IDisposable
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);
        /// <summary>
        /// Dispose does nothing in this stub, where the host's GeometryBase frees the unmanaged
        /// geometry behind the object.
        /// </summary>
        public void Dispose() { }
    }

    [Flags]
    public enum TextJustification { None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144 }

    public class TextEntity : GeometryBase
    {
        public Plane Plane { get; set; }
        public string PlainText { get; set; }
        public double TextHeight { get; set; }
        public TextJustification Justification { get; set; }
        /// <summary>
        /// The box is a single point at the plane origin here, whatever the text and height, where
        /// the host's TextEntity gives a box around the laid-out text.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new(Plane.Origin, Plane.Origin);
    }

    public class MeshingParameters
    {
        /// <summary>Longest edge of a mesh face; zero or less leaves each face whole.</summary>
        public double MaximumEdgeLength { get; set; }
        public double MinimumEdgeLength { get; set; }
    }

    public struct MeshFace
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        internal int[] Indices => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
    }
}
