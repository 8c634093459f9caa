// Stand-in for the host's geometry kernel: polygon meshes, the planar Breps the plug-in builds,
// and ray intersection, all computed for real.
using System.Collections;
using System.Drawing;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
            FaceNormals = new MeshFaceNormalList(this);
            Normals = new MeshVertexNormalList(this);
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshFaceNormalList FaceNormals { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshVertexColorList VertexColors { get; } = new();

        /// <summary>At least one face, and every face names existing vertices.</summary>
        public bool IsValid => Faces.Count > 0 && Faces.All(f => f.Indices.All(i => i >= 0 && i < Vertices.Count));

        public override BoundingBox GetBoundingBox(bool accurate) => new(Vertices.Select(v => (Point3d)v));

        /// <summary>
        /// The copy comes through Append, which clears face and vertex normals, so normals are not
        /// carried over, unlike the host's DuplicateMesh, which copies them.
        /// </summary>
        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.Append(this);
            return m;
        }

        public void Append(Mesh other)
        {
            if (other == null) return;
            int offset = Vertices.Count;
            bool colors = VertexColors.Count == Vertices.Count && other.VertexColors.Count == other.Vertices.Count;
            Vertices.Items.AddRange(other.Vertices.Items);
            foreach (var f in other.Faces)
                Faces.Items.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
            if (colors) VertexColors.Items.AddRange(other.VertexColors.Items);
            else VertexColors.Clear();
            FaceNormals.Items.Clear();
            Normals.Items.Clear();
        }

        internal static Mesh FromLists(IEnumerable<Point3d> vertices, IEnumerable<int[]> faces)
        {
            var m = new Mesh();
            foreach (var v in vertices) m.Vertices.Add(v);
            foreach (var f in faces) m.Faces.Items.Add(new MeshFace(f[0], f[1], f[2], f[3]));
            return m;
        }

        /// <summary>Drops faces that name missing vertices and vertices no face uses.</summary>
        public bool Compact()
        {
            Faces.Items.RemoveAll(f => f.Indices.Any(i => i < 0 || i >= Vertices.Count));
            Vertices.CullUnused();
            return true;
        }

        /// <summary>Reverses the orientation of every face, and with it the normals.</summary>
        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (faceOrientation)
                for (int i = 0; i < Faces.Count; i++)
                {
                    var f = Faces[i];
                    Faces.Items[i] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);
                }
            if (faceNormals) FaceNormals.Negate();
            if (vertexNormals) Normals.Negate();
        }

        public void RebuildNormals()
        {
            FaceNormals.ComputeFaceNormals();
            Normals.ComputeNormals();
        }

        internal double FaceArea(int index)
        {
            var f = Faces[index];
            Point3d a = Vertices[f.A], b = Vertices[f.B], c = Vertices[f.C];
            double area = Vector3d.CrossProduct(b - a, c - a).Length / 2;
            if (f.IsQuad) area += Vector3d.CrossProduct(c - a, (Point3d)Vertices[f.D] - a).Length / 2;
            return area;
        }

        /// <summary>
        /// Collapses every face whose area is below <paramref name="lessThanArea"/> or, when
        /// positive, above <paramref name="greaterThanArea"/> to its centre point; faces left with
        /// fewer than three corners disappear. Returns the number of faces collapsed.
        /// </summary>
        public int CollapseFacesByArea(double lessThanArea, double greaterThanArea)
        {
            var parent = Enumerable.Range(0, Vertices.Count).ToArray();
            int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
            int collapsed = 0;
            for (int i = 0; i < Faces.Count; i++)
            {
                double area = FaceArea(i);
                if (!(area < lessThanArea || (greaterThanArea > 0 && area > greaterThanArea))) continue;
                var idx = Faces[i].Indices;
                var c = Faces.GetFaceCenter(i);
                foreach (int v in idx) parent[Find(v)] = Find(idx[0]);
                Vertices.Items[Find(idx[0])] = new Point3f((float)c.X, (float)c.Y, (float)c.Z);
                collapsed++;
            }
            if (collapsed == 0) return 0;
            for (int v = 0; v < Vertices.Count; v++) Vertices.Items[v] = Vertices.Items[Find(v)];
            var kept = new List<MeshFace>();
            foreach (var f in Faces)
            {
                var d = f.Indices.Select(Find).Distinct().ToArray();
                if (d.Length == 4) kept.Add(new MeshFace(d[0], d[1], d[2], d[3]));
                else if (d.Length == 3) kept.Add(new MeshFace(d[0], d[1], d[2]));
            }
            Faces.Items.Clear();
            Faces.Items.AddRange(kept);
            Compact();
            return collapsed;
        }

        /// <summary>The point of the mesh nearest to <paramref name="point"/>.</summary>
        public Point3d ClosestPoint(Point3d point)
        {
            // With no faces the loop never runs and the origin comes back, where the host's
            // ClosestPoint returns Point3d.Unset on failure.
            Point3d best = default;
            double bestD = double.MaxValue;
            foreach (var t in Triangles())
            {
                var q = Intersect.Intersection.ClosestOnTriangle(point, t.a, t.b, t.c);
                double d = (q - point).Length;
                if (d < bestD) { bestD = d; best = q; }
            }
            return best;
        }

        internal IEnumerable<(Point3d a, Point3d b, Point3d c)> Triangles()
        {
            foreach (var f in Faces)
            {
                yield return (Vertices[f.A], Vertices[f.B], Vertices[f.C]);
                if (f.IsQuad) yield return (Vertices[f.A], Vertices[f.C], Vertices[f.D]);
            }
        }

        /// <summary>A sphere of 6 × 4^subdivisions quads: a subdivided cube pushed onto the sphere, faces outward.</summary>
        public static Mesh CreateQuadSphere(Sphere sphere, int subdivisions)
        {
            if (subdivisions < 0 || sphere.Radius <= 0) return null;
            int n = 1 << subdivisions;
            var m = new Mesh();
            var axes = new (Vector3d normal, Vector3d u, Vector3d v)[]
            {
                (new(1, 0, 0), new(0, 1, 0), new(0, 0, 1)), (new(-1, 0, 0), new(0, 0, 1), new(0, 1, 0)),
                (new(0, 1, 0), new(0, 0, 1), new(1, 0, 0)), (new(0, -1, 0), new(1, 0, 0), new(0, 0, 1)),
                (new(0, 0, 1), new(1, 0, 0), new(0, 1, 0)), (new(0, 0, -1), new(0, 1, 0), new(1, 0, 0)),
            };
            foreach (var (normal, u, v) in axes)
            {
                int first = m.Vertices.Count;
                for (int j = 0; j <= n; j++)
                    for (int i = 0; i <= n; i++)
                    {
                        var d = normal + u * (2.0 * i / n - 1) + v * (2.0 * j / n - 1);
                        d.Unitize();
                        m.Vertices.Add(sphere.Center + d * sphere.Radius);
                    }
                for (int j = 0; j < n; j++)
                    for (int i = 0; i < n; i++)
                    {
                        int a = first + j * (n + 1) + i;
                        m.Faces.AddFace(a, a + 1, a + n + 2, a + n + 1);
                    }
            }
            m.Vertices.CombineIdentical(true, true);
            m.RebuildNormals();
            return m;
        }

        /// <summary>Meshes each planar face into patches whose edges are no longer than the maximum edge length.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            var result = new List<Mesh>();
            // Only MaximumEdgeLength shapes the result here; MinimumEdgeLength and every other
            // setting the host's mesher honours are ignored, and each face becomes its own mesh.
            double maxEdge = meshingParameters?.MaximumEdgeLength ?? 0;
            foreach (var face in brep.Faces)
            {
                var m = new Mesh();
                var c = face.Corners;
                int Steps(Point3d p, Point3d q) => maxEdge > 0 ? Math.Max(1, (int)Math.Ceiling((q - p).Length / maxEdge - 1e-9)) : 1;
                if (c.Length == 4)
                {
                    int nu = Math.Max(Steps(c[0], c[1]), Steps(c[3], c[2]));
                    int nv = Math.Max(Steps(c[0], c[3]), Steps(c[1], c[2]));
                    for (int j = 0; j <= nv; j++)
                        for (int i = 0; i <= nu; i++)
                        {
                            double s = (double)i / nu, t = (double)j / nv;
                            m.Vertices.Add(c[0].X * (1 - s) * (1 - t) + c[1].X * s * (1 - t) + c[2].X * s * t + c[3].X * (1 - s) * t,
                                           c[0].Y * (1 - s) * (1 - t) + c[1].Y * s * (1 - t) + c[2].Y * s * t + c[3].Y * (1 - s) * t,
                                           c[0].Z * (1 - s) * (1 - t) + c[1].Z * s * (1 - t) + c[2].Z * s * t + c[3].Z * (1 - s) * t);
                        }
                    for (int j = 0; j < nv; j++)
                        for (int i = 0; i < nu; i++)
                        {
                            int a = j * (nu + 1) + i;
                            m.Faces.AddFace(a, a + 1, a + nu + 2, a + nu + 1);
                        }
                }
                else
                {
                    int n = new[] { Steps(c[0], c[1]), Steps(c[1], c[2]), Steps(c[2], c[0]) }.Max();
                    var index = new Dictionary<(int, int), int>();
                    for (int j = 0; j <= n; j++)
                        for (int i = 0; i <= n - j; i++)
                        {
                            double s = (double)i / n, t = (double)j / n;
                            var p = c[0] + (c[1] - c[0]) * s + (c[2] - c[0]) * t;
                            index[(i, j)] = m.Vertices.Add(p);
                        }
                    for (int j = 0; j < n; j++)
                        for (int i = 0; i < n - j; i++)
                        {
                            m.Faces.AddFace(index[(i, j)], index[(i + 1, j)], index[(i, j + 1)]);
                            if (i + 1 <= n - j - 1)
                                m.Faces.AddFace(index[(i + 1, j)], index[(i + 1, j + 1)], index[(i, j + 1)]);
                        }
                }
                m.RebuildNormals();
                result.Add(m);
            }
            return result.ToArray();
        }
    }

    /// <summary>A boundary representation made of planar polygon faces.</summary>
    public class Brep : GeometryBase
    {
        internal readonly List<BrepFace> FaceList = new();

        public Brep() => Faces = new BrepFaceList(FaceList);

        public BrepFaceList Faces { get; }

        public double GetArea() => FaceList.Sum(f => f.Area);

        public override BoundingBox GetBoundingBox(bool accurate) => new(FaceList.SelectMany(f => f.Corners));

        /// <summary>A single planar face through three or four corners, in that order.</summary>
        public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, Point3d d, double tolerance) => FromFaces(new[] { a, b, c, d });

        /// <summary>
        /// Both overloads ignore tolerance and always return a face, even for coincident or
        /// collinear corners, where the host's method returns null on failure.
        /// </summary>
        public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, double tolerance) => FromFaces(new[] { a, b, c });

        /// <summary>A closed box with its six faces turned outward.</summary>
        public static Brep CreateFromBox(BoundingBox box)
        {
            Point3d P(int i, int j, int k) => new(i == 0 ? box.Min.X : box.Max.X, j == 0 ? box.Min.Y : box.Max.Y, k == 0 ? box.Min.Z : box.Max.Z);
            return FromFaces(
                new[] { P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0) },
                new[] { P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1) },
                new[] { P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1) },
                new[] { P(1, 1, 0), P(0, 1, 0), P(0, 1, 1), P(1, 1, 1) },
                new[] { P(0, 1, 0), P(0, 0, 0), P(0, 0, 1), P(0, 1, 1) },
                new[] { P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1) });
        }

        internal static Brep FromCorners(IEnumerable<Point3d[]> faces) => FromFaces(faces.ToArray());

        private static Brep FromFaces(params Point3d[][] faces)
        {
            var b = new Brep();
            foreach (var f in faces) b.FaceList.Add(new BrepFace(f));
            return b;
        }
    }

    public class BrepFace
    {
        internal BrepFace(Point3d[] corners) => Corners = corners;

        internal Point3d[] Corners { get; }

        internal double Area
        {
            get
            {
                double area = Vector3d.CrossProduct(Corners[1] - Corners[0], Corners[2] - Corners[0]).Length / 2;
                if (Corners.Length == 4) area += Vector3d.CrossProduct(Corners[2] - Corners[0], Corners[3] - Corners[0]).Length / 2;
                return area;
            }
        }

        /// <summary>
        /// duplicateMeshes is ignored here, where the host copies the face's render meshes along
        /// with it when it is true.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes)
        {
            var b = new Brep();
            b.FaceList.Add(new BrepFace((Point3d[])Corners.Clone()));
            return b;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly List<BrepFace> _faces;
        internal BrepFaceList(List<BrepFace> faces) => _faces = faces;
        public int Count => _faces.Count;
        public BrepFace this[int index] => _faces[index];
        public IEnumerator<BrepFace> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexList : IEnumerable<Point3f>
    {
        private readonly Mesh _mesh;
        internal readonly List<Point3f> Items = new();
        internal MeshVertexList(Mesh mesh) => _mesh = mesh;

        public int Count => Items.Count;
        public Point3f this[int index] => Items[index];

        public int Add(double x, double y, double z)
        {
            Items.Add(new Point3f((float)x, (float)y, (float)z));
            return Items.Count - 1;
        }
        public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);
        public int Add(Point3f vertex) => Add(vertex.X, vertex.Y, vertex.Z);

        public Point3d[] ToPoint3dArray() => Items.Select(p => (Point3d)p).ToArray();

        /// <summary>Removes the vertices no face uses; returns how many went.</summary>
        public int CullUnused()
        {
            var used = new bool[Items.Count];
            foreach (var f in _mesh.Faces) foreach (int i in f.Indices) used[i] = true;
            return Remap(i => used[i] ? i : -1);
        }

        /// <summary>Merges vertices at the same position.</summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            // Both flags are ignored, so vertices merge on position alone, where the host keeps
            // vertices apart that differ in normal when ignoreNormals is false or in colours and
            // texture data when ignoreAdditional is false.
            var first = new Dictionary<Point3f, int>();
            var target = new int[Items.Count];
            for (int i = 0; i < Items.Count; i++)
                target[i] = first.TryGetValue(Items[i], out int j) ? j : first[Items[i]] = i;
            return Remap(i => target[i]) > 0;
        }

        /// <summary>Maps each vertex to a kept one (-1 drops it), compacts the list and the faces; returns the number removed.</summary>
        private int Remap(Func<int, int> to)
        {
            var newIndex = new int[Items.Count];
            var kept = new List<Point3f>();
            var colors = _mesh.VertexColors.Count == Items.Count ? new List<Color>() : null;
            for (int i = 0; i < Items.Count; i++)
            {
                if (to(i) != i) continue;
                newIndex[i] = kept.Count;
                kept.Add(Items[i]);
                colors?.Add(_mesh.VertexColors[i]);
            }
            for (int i = 0; i < Items.Count; i++)
                if (to(i) != i) newIndex[i] = to(i) < 0 ? -1 : newIndex[to(i)];
            int removed = Items.Count - kept.Count;
            if (removed == 0) return 0;
            for (int f = 0; f < _mesh.Faces.Count; f++)
            {
                var face = _mesh.Faces[f];
                _mesh.Faces.Items[f] = new MeshFace(newIndex[face.A], newIndex[face.B], newIndex[face.C], newIndex[face.D]);
            }
            Items.Clear();
            Items.AddRange(kept);
            if (colors != null) { _mesh.VertexColors.Clear(); _mesh.VertexColors.Items.AddRange(colors); }
            _mesh.Normals.Items.Clear();
            return removed;
        }

        public IEnumerator<Point3f> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly Mesh _mesh;
        internal readonly List<MeshFace> Items = new();
        internal MeshFaceList(Mesh mesh) => _mesh = mesh;

        public int Count => Items.Count;
        public MeshFace this[int index] => Items[index];

        public int AddFace(int a, int b, int c) { Items.Add(new MeshFace(a, b, c)); return Items.Count - 1; }
        public int AddFace(int a, int b, int c, int d) { Items.Add(new MeshFace(a, b, c, d)); return Items.Count - 1; }

        public Point3d GetFaceCenter(int faceIndex)
        {
            var idx = Items[faceIndex].Indices;
            double x = 0, y = 0, z = 0;
            foreach (int i in idx) { x += _mesh.Vertices[i].X; y += _mesh.Vertices[i].Y; z += _mesh.Vertices[i].Z; }
            return new Point3d(x / idx.Length, y / idx.Length, z / idx.Length);
        }

        /// <summary>Moves the given faces into a new mesh (they leave this one).</summary>
        public Mesh ExtractFaces(IEnumerable<int> faceIndices)
        {
            var set = new HashSet<int>(faceIndices);
            var m = new Mesh();
            m.Vertices.Items.AddRange(_mesh.Vertices.Items);
            m.Faces.Items.AddRange(set.OrderBy(i => i).Select(i => Items[i]));
            m.Vertices.CullUnused();
            var rest = Items.Where((_, i) => !set.Contains(i)).ToList();
            Items.Clear();
            Items.AddRange(rest);
            _mesh.FaceNormals.Items.Clear();
            return m;
        }

        /// <summary>Splits quads whose fourth corner lies off the plane of the first three; returns how many.</summary>
        public int ConvertNonPlanarQuadsToTriangles(double planarTolerance, double angleToleranceRadians, int splitMethod)
        {
            // angleToleranceRadians and splitMethod are ignored: a quad counts as non-planar by
            // distance alone and always splits along its A–C diagonal, where the host lets
            // splitMethod choose how to split.
            int count = 0;
            var result = new List<MeshFace>();
            foreach (var f in Items)
            {
                if (f.IsQuad)
                {
                    Point3d a = _mesh.Vertices[f.A], b = _mesh.Vertices[f.B], c = _mesh.Vertices[f.C], d = _mesh.Vertices[f.D];
                    var n = Vector3d.CrossProduct(b - a, c - a);
                    double size = Math.Max((c - a).Length, 1e-12);
                    if (n.Unitize() && Math.Abs((d - a) * n) > Math.Max(planarTolerance, 1e-6 * size))
                    {
                        result.Add(new MeshFace(f.A, f.B, f.C));
                        result.Add(new MeshFace(f.A, f.C, f.D));
                        count++;
                        continue;
                    }
                }
                result.Add(f);
            }
            Items.Clear();
            Items.AddRange(result);
            return count;
        }

        public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceNormalList
    {
        private readonly Mesh _mesh;
        internal readonly List<Vector3f> Items = new();
        internal MeshFaceNormalList(Mesh mesh) => _mesh = mesh;

        public int Count => Items.Count;
        public Vector3f this[int index] => Items[index];

        public bool ComputeFaceNormals()
        {
            Items.Clear();
            foreach (var f in _mesh.Faces)
            {
                Point3d a = _mesh.Vertices[f.A], b = _mesh.Vertices[f.B], c = _mesh.Vertices[f.C];
                // A quad's normal is the cross product of its diagonals.
                var n = f.IsQuad ? Vector3d.CrossProduct(c - a, (Point3d)_mesh.Vertices[f.D] - b) : Vector3d.CrossProduct(b - a, c - a);
                n.Unitize();
                Items.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }

        internal void Negate() => Negate(Items);

        internal static void Negate(List<Vector3f> normals)
        {
            for (int i = 0; i < normals.Count; i++) normals[i] = new Vector3f(-normals[i].X, -normals[i].Y, -normals[i].Z);
        }
    }

    public class MeshVertexNormalList
    {
        private readonly Mesh _mesh;
        internal readonly List<Vector3f> Items = new();
        internal MeshVertexNormalList(Mesh mesh) => _mesh = mesh;

        public int Count => Items.Count;
        public Vector3f this[int index] => Items[index];

        /// <summary>Each vertex normal is the mean of the normals of the faces around it.</summary>
        public bool ComputeNormals()
        {
            _mesh.FaceNormals.ComputeFaceNormals();
            var sum = new Vector3d[_mesh.Vertices.Count];
            for (int f = 0; f < _mesh.Faces.Count; f++)
                foreach (int i in _mesh.Faces[f].Indices) sum[i] += _mesh.FaceNormals[f];
            Items.Clear();
            foreach (var s in sum)
            {
                var n = s;
                n.Unitize();
                Items.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }

        internal void Negate() => MeshFaceNormalList.Negate(Items);
    }

    public class MeshVertexColorList
    {
        internal readonly List<Color> Items = new();
        public int Count => Items.Count;
        public Color this[int index] => Items[index];
        public int Add(Color color) { Items.Add(color); return Items.Count - 1; }
        public int Add(int red, int green, int blue) => Add(Color.FromArgb(red, green, blue));
        public void Clear() => Items.Clear();
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>
        /// Parameter t of the first face hit along the ray (point = position + t·direction), or
        /// a negative value when nothing is hit.
        /// </summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            double best = double.MaxValue;
            Point3d o = ray.Position;
            Vector3d d = ray.Direction;
            foreach (var (a, b, c) in mesh.Triangles())
            {
                Vector3d e1 = b - a, e2 = c - a;
                var p = Vector3d.CrossProduct(d, e2);
                double det = e1 * p;
                if (Math.Abs(det) < 1e-14) continue;
                var tv = o - a;
                double u = (tv * p) / det;
                if (u < 0 || u > 1) continue;
                var q = Vector3d.CrossProduct(tv, e1);
                double v = (d * q) / det;
                if (v < 0 || u + v > 1) continue;
                double t = (e2 * q) / det;
                if (t >= 0 && t < best) best = t;
            }
            return best == double.MaxValue ? -1.0 : best;
        }

        internal static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            // Region tests after Ericson, Real-Time Collision Detection, 5.1.5.
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3d bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3d cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double denom = 1.0 / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}
