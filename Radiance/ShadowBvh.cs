using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using MetaFOAM;

namespace Radiance;

/// <summary>
/// Fast sun-shadow queries. Triangle intersection is the Möller–Trumbore algorithm
/// unchanged; the BVH decides which triangles get tested.
/// </summary>
public sealed partial class ShadowBvh
{
    /// <summary>
    /// Nodes of this many triangles or fewer are never split.
    /// </summary>
    private const int MinLeaf = 4;
    /// <summary>
    /// Above this count a node is always split; at or below it a split must beat the leaf cost.
    /// </summary>
    private const int MaxLeaf = 16;
    private const int Bins = 12;
    /// <summary>
    /// Doubles per triangle, both in the input and in the stored layout.
    /// </summary>
    private const int TriStride = 9;

    #region layout

    // Per triangle: v0, edge v1 - v0, edge v2 - v0.
    private readonly double[] _tri;

    // Per 4-wide node: 24 floats, loX[4] hiX[4] loY[4] hiY[4] loZ[4] hiZ[4], relative to the scene centre.
    private readonly float[] _bounds;

    // Positive = first child node index; negative = ~((start << 5) | count) for a leaf.
    private readonly int[] _child;
    /// <summary>
    /// Scene AABB centre; float boxes and the float ray origin are taken relative to it to keep
    /// float32 precision near the scene.
    /// </summary>
    private readonly double _cx, _cy, _cz;

    // t bound for shadow queries, from the full scene AABB diagonal.
    private readonly double _tMax;

    // float mirror of _tMax used as the far plane of the vector slab test.
    private readonly float _tMaxF;

    // Absolute slop added to the far side of the slab test.
    private readonly float _slopAdd;

    /// <summary>
    /// Relative slop on the slab far distance, so float rounding does not drop a box that the ray
    /// only grazes.
    /// </summary>
    private const float SlopMul = 1.0002f;

    #endregion

    public int TriangleCount { get; }
    public Vec3 Min { get; }
    public Vec3 Max { get; }

    /// <param name="triangleVertices">Flat triangles: v0.x, v0.y, v0.z, v1.x, … (9 doubles per triangle).</param>
    public ShadowBvh(IReadOnlyList<double> triangleVertices)
    {
        // Throws on a count that is not a multiple of 9, so a partial triangle is never read.
        ArgumentNullException.ThrowIfNull(triangleVertices);
        if (triangleVertices.Count % TriStride != 0)
            throw new ArgumentException("expected 9 doubles per triangle", nameof(triangleVertices));

        TriangleCount = triangleVertices.Count / TriStride;

        // An empty scene keeps empty arrays; IsOccluded returns false before it touches them.
        if (TriangleCount == 0)
        {
            _tri = Array.Empty<double>();
            _bounds = Array.Empty<float>();
            _child = Array.Empty<int>();
            Min = Max = new Vec3(0, 0, 0);
            return;
        }

        int n = TriangleCount;
        var bmin = new double[n * 3];
        var bmax = new double[n * 3];
        var cent = new double[n * 3];

        double gminX = double.MaxValue, gminY = double.MaxValue, gminZ = double.MaxValue;
        double gmaxX = double.MinValue, gmaxY = double.MinValue, gmaxZ = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            int o = i * TriStride;
            for (int a = 0; a < 3; a++)
            {
                double v0 = triangleVertices[o + a], v1 = triangleVertices[o + 3 + a], v2 = triangleVertices[o + 6 + a];
                double lo = Math.Min(v0, Math.Min(v1, v2)), hi = Math.Max(v0, Math.Max(v1, v2));
                bmin[i * 3 + a] = lo;
                bmax[i * 3 + a] = hi;
                cent[i * 3 + a] = (lo + hi) * 0.5;
            }
            if (bmin[i * 3 + 0] < gminX) gminX = bmin[i * 3 + 0];
            if (bmin[i * 3 + 1] < gminY) gminY = bmin[i * 3 + 1];
            if (bmin[i * 3 + 2] < gminZ) gminZ = bmin[i * 3 + 2];
            if (bmax[i * 3 + 0] > gmaxX) gmaxX = bmax[i * 3 + 0];
            if (bmax[i * 3 + 1] > gmaxY) gmaxY = bmax[i * 3 + 1];
            if (bmax[i * 3 + 2] > gmaxZ) gmaxZ = bmax[i * 3 + 2];
        }
        Min = new Vec3(gminX, gminY, gminZ);
        Max = new Vec3(gmaxX, gmaxY, gmaxZ);

        // Twice the diagonal plus one reaches past the scene from any point in or near it; for a
        // 3-4-0 box the diagonal is 5, so _tMax = 11.
        _tMax = (Max - Min).Length * 2.0 + 1.0;
        _tMaxF = (float)_tMax * SlopMul;
        // Absolute slop grows with scene size; for _tMax = 11 it is about 0.0001 + 0.000011.
        _slopAdd = (float)(_tMax * 1e-6) + 0.0001f;
        _cx = (gminX + gmaxX) * 0.5;
        _cy = (gminY + gmaxY) * 0.5;
        _cz = (gminZ + gmaxZ) * 0.5;

        // Build a binary BVH with a binned surface-area heuristic.
        var idx = new int[n];
        // Identity order; the builder permutes idx in place, and leaf ranges index this permuted
        // order.
        for (int i = 0; i < n; i++) idx[i] = i;

        var builder = new BinaryBuilder(idx, bmin, bmax, cent);
        int root = builder.Build(0, n);

        // Rewrite triangle data in `idx` order so leaves are contiguous ranges.
        _tri = new double[n * TriStride];
        for (int i = 0; i < n; i++)
        {
            // The stored triangle is v0 plus the two edges, so HitTriangle does not recompute them
            // for every ray.
            int src = idx[i] * TriStride, dst = i * TriStride;
            double ax = triangleVertices[src], ay = triangleVertices[src + 1], az = triangleVertices[src + 2];
            _tri[dst + 0] = ax;
            _tri[dst + 1] = ay;
            _tri[dst + 2] = az;
            _tri[dst + 3] = triangleVertices[src + 3] - ax;
            _tri[dst + 4] = triangleVertices[src + 4] - ay;
            _tri[dst + 5] = triangleVertices[src + 5] - az;
            _tri[dst + 6] = triangleVertices[src + 6] - ax;
            _tri[dst + 7] = triangleVertices[src + 7] - ay;
            _tri[dst + 8] = triangleVertices[src + 8] - az;
        }

        // Collapse binary → 4-wide. The root always gets a slot 0 even when it is a leaf.
        var bounds = new List<float>();
        var child = new List<int>();
        // A root leaf cannot be collapsed, so it gets a single node with only slot 0 filled, and
        // traversal still starts at node 0.
        if (builder.IsLeaf(root))
        {
            AppendNode(bounds, child);
            FillSlot(bounds, child, 0, 0, builder, root, EncodeLeaf(builder, root));
        }
        else
        {
            Collapse(builder, root, bounds, child);
        }
        _bounds = bounds.ToArray();
        _child = child.ToArray();
    }

    private static int EncodeLeaf(BinaryBuilder b, int node)
    {
        int start = b.Start(node), count = b.Count(node);
        // The low 5 bits hold the count, so a leaf holds at most 31 triangles and start must fit
        // in 26 bits; MaxLeaf 16 keeps count in range for splittable sets.
        return ~((start << 5) | count);
    }

    private static void AppendNode(List<float> bounds, List<int> child)
    {
        // Empty slots get a box far outside the scene so the slab test never accepts them.
        for (int s = 0; s < 24; s++)
            bounds.Add(1e30f);
        // -1 is ~0, a leaf of zero triangles, so an accepted empty slot would test nothing.
        for (int a = 0; a < 4; a++)
            child.Add(-1);
    }

    private void FillSlot(List<float> bounds, List<int> child, int wide, int slot,
                          BinaryBuilder b, int binaryNode, int encoded)
    {
        ReadOnlySpan<double> m = b.BoundsOf(binaryNode);

        // float32 packing with outward rounding, so every box still contains its triangles.
        int q = wide * 24;
        // Slot s of each axis bound is at offset s within its group of 4 floats, the layout the
        // vector loads in IsOccluded read.
        bounds[q + slot] = Down(m[0] - _cx); bounds[q + 4 + slot] = Up(m[3] - _cx);
        bounds[q + 8 + slot] = Down(m[1] - _cy); bounds[q + 12 + slot] = Up(m[4] - _cy);
        bounds[q + 16 + slot] = Down(m[2] - _cz); bounds[q + 20 + slot] = Up(m[5] - _cz);
        child[wide * 4 + slot] = encoded;
    }

    // Each 4-wide node takes the grandchildren of a binary node (or the child itself where it is a leaf).
    private int Collapse(BinaryBuilder b, int node, List<float> bounds, List<int> child)
    {
        // Node index is known before recursion appends children, so this node keeps its place and
        // the children get later indices.
        int parent = child.Count / 4;
        AppendNode(bounds, child);

        Span<int> frontier = stackalloc int[4];
        int filled = 0;
        Span<int> pair = stackalloc int[] { b.Left(node), b.Right(node) };
        for (int p = 0; p < pair.Length; p++)
        {
            int half = pair[p];
            // Up to two grandchildren per side, so at most 4 slots are filled; the rest keep the
            // far-away box.
            if (b.IsLeaf(half)) frontier[filled++] = half;
            else { frontier[filled++] = b.Left(half); frontier[filled++] = b.Right(half); }
        }

        for (int s = 0; s < filled; s++)
        {
            int f = frontier[s];
            int encoded = b.IsLeaf(f) ? EncodeLeaf(b, f) : Collapse(b, f, bounds, child);
            FillSlot(bounds, child, parent, s, b, f, encoded);
        }
        return parent;
    }

    // Rounded-down / rounded-up single-precision conversions.
    private static float Down(double v) { float f = (float)v; return f <= v ? f : float.BitDecrement(f); }
    private static float Up(double v)   { float f = (float)v; return f >= v ? f : float.BitIncrement(f); }

    /// <summary>True if any triangle blocks the ray from <paramref name="origin"/>, moved
    /// <paramref name="epsilon"/> along <paramref name="sunDirection"/>, towards the sun.</summary>
    public bool IsOccluded(Vec3 origin, Vec3 sunDirection, double epsilon = 0.0001)
    {
        var ray = new SunRay(sunDirection);
        return IsOccluded(origin, in ray, epsilon);
    }

    /// <summary>Hot-path overload: the caller builds one <see cref="SunRay"/> per sun direction
    /// instead of once per (point, direction) pair.</summary>
    public bool IsOccluded(Vec3 origin, in SunRay ray, double epsilon = 0.0001)
    {
        // Also guards the empty arrays of an empty scene.
        if (TriangleCount == 0) return false;

        // Step the origin off its surface along the ray.
        double ox = origin.X + ray.Dx*epsilon, oy = origin.Y + ray.Dy*epsilon, oz = origin.Z + ray.Dz*epsilon;

        var ix = Vector128.Create((float)(ox - _cx));
        var iy = Vector128.Create((float)(oy - _cy));
        var iz = Vector128.Create((float)(oz - _cz));
        Vector128<float> invX = Vector128.Create(ray.InvX), invY = Vector128.Create(ray.InvY), invZ = Vector128.Create(ray.InvZ);
        // Lower limit of the slab interval; boxes entirely behind the origin are rejected.
        var near = Vector128<float>.Zero;
        var far = Vector128.Create(_tMaxF);
        var slop = Vector128.Create(SlopMul);
        var adjust = Vector128.Create(_slopAdd);
        // Each node pushes at most 4 children, so 128 entries bound the pending work for trees of
        // moderate depth.
        Span<int> stack = stackalloc int[128];
        int depth = 0, node = 0;

        while (true)
        {
            // Slab test of the ray against the node's four child boxes at once.
            int bb = node * 24;
            var tx0 = (Vector128.Create<float>(_bounds, bb) - ix)*invX;
            var tx1 = (Vector128.Create<float>(_bounds, bb + 4) - ix)*invX;
            var ty0 = (Vector128.Create<float>(_bounds, bb + 8) - iy)*invY;
            var ty1 = (Vector128.Create<float>(_bounds, bb + 12) - iy)*invY;
            var tz0 = (Vector128.Create<float>(_bounds, bb + 16) - iz)*invZ;
            var tz1 = (Vector128.Create<float>(_bounds, bb + 20) - iz)*invZ;

            var entry = Vector128.Max(Vector128.Max(Vector128.Min(tx0, tx1), Vector128.Min(ty0, ty1)), Vector128.Max(Vector128.Min(tz0, tz1), near));
            var exit = Vector128.Min(Vector128.Min(Vector128.Max(tx0, tx1), Vector128.Max(ty0, ty1)), Vector128.Min(Vector128.Max(tz0, tz1), far));

            // Bits 0..3 mark child boxes the ray enters; entry is compared to an exit widened by
            // SlopMul and _slopAdd.
            var mask = Vector128.ExtractMostSignificantBits(Vector128.LessThanOrEqual(entry, exit*slop + adjust)) & 15u;

            while (mask != 0)
            {
                int slot = BitOperations.TrailingZeroCount(mask);
                mask &= (uint)(mask - 1);

                int code = _child[node*4 + slot];
                // Inner nodes are pushed and visited after this node's leaves, in no ordered way;
                // any hit ends the query.
                if (code >= 0) { stack[depth++] = code; continue; }

                int enc = ~code, start = enc >> 5, count = enc & 31;
                // Any hit in the leaf is enough for a shadow query.
                for (int t = start; t < start + count; t++)
                {
                    if (HitTriangle(t, ox, oy, oz, ray.Dx, ray.Dy, ray.Dz, _tMax)) return true;
                }
            }

            if (depth == 0) return false;
            node = stack[--depth];
        }
    }

    #region Ray-Triangle Intersection Test

    /// <summary>
    /// Tests if the ray from [ox,oy,oz] along [dx,dy,dz] hits triangle t at a distance in (0, tMax].
    /// Uses the Möller–Trumbore algorithm via cross products.
    /// </summary>
    private bool HitTriangle(int t, double ox, double oy, double oz, double dx, double dy, double dz, double tMax)
    {
        var tri = new ReadOnlySpan<double>(_tri, t*TriStride, TriStride);
        // Edge 1 = V1 - V0, Edge 2 = V2 - V0
        double e1x = tri[3], e1y = tri[4], e1z = tri[5];
        double e2x = tri[6], e2y = tri[7], e2z = tri[8];

        // Cross product: D x E2
        double pvx = dy*e2z - dz*e2y, pvy = dz*e2x - dx*e2z, pvz = dx*e2y - dy*e2x;

        // Determinant: E1 . (D x E2)
        double det = e1x*pvx + e1y*pvy + e1z*pvz;
        // A near-zero determinant means the ray lies in the triangle plane or the triangle has no
        // area; such hits are ignored.
        if (det > -1e-12 && det < 1e-12) return false; // parallel / degenerate

        double invDet = 1.0 / det;

        // T = O - V0
        double tx = ox - tri[0], ty = oy - tri[1], tz = oz - tri[2];

        // u = (T . P) / det
        double u = (tx*pvx + ty*pvy + tz*pvz) * invDet;
        if (u < 0.0 || u > 1.0) return false;

        // Q = T x E1
        double qx = ty*e1z - tz*e1y, qy = tz*e1x - tx*e1z, qz = tx*e1y - ty*e1x;

        // v = (D . Q) / det
        double v = (dx*qx + dy*qy + dz*qz) * invDet;
        if (v < 0.0 || u + v > 1.0) return false;

        // t = (E2 . Q) / det
        double tHit = (e2x*qx + e2y*qy + e2z*qz) * invDet;
        // Hits at or behind the stepped origin do not count, so the origin's own surface does not
        // shadow it.
        return tHit > 0.0 && tHit <= tMax;
    }

    #endregion

    /// <summary>Sun direction hoisted for the hot loop, plus per-axis inverses so each AABB
    /// slab test is two float32 multiplies instead of a division per axis.</summary>
    public readonly struct SunRay
    {
        public readonly double Dx, Dy, Dz;
        public readonly float InvX, InvY, InvZ;

        public SunRay(Vec3 direction)
        {
            Dx = direction.X; Dy = direction.Y; Dz = direction.Z;
            // Inverses are float while directions stay double, so the box test is float and the
            // triangle test is double.
            InvX = Definite(1.0 / Dx);
            InvY = Definite(1.0 / Dy);
            InvZ = Definite(1.0 / Dz);
        }

        // A zero direction component gives an infinite inverse; it is replaced by a large
        // finite value of the same sign so the slab products stay free of NaN.
        private static float Definite(double inv)
            => (float)(double.IsInfinity(inv) ? (double.IsPositive(inv) ? 1e30 : -1e30) : inv);
    }

    #region Binary BVH construction and 4-wide collapse

    private sealed partial class BinaryBuilder
    {
        private readonly int[] _idx;
        private readonly double[] _bmin, _bmax, _cent;
        private readonly double[] _nb;      // per node: minX minY minZ maxX maxY maxZ
        private readonly int[] _start, _count, _left, _right;

        public int NodeCount { get; private set; }

        public BinaryBuilder(int[] idx, double[] bmin, double[] bmax, double[] cent)
        {
            _idx = idx; _bmin = bmin; _bmax = bmax; _cent = cent;
            // A binary tree with leaves of one or more triangles has fewer than 2n nodes; the Max
            // keeps an array for n = 0.
            int cap = Math.Max(1, 2*idx.Length);
            _nb = new double[cap * 6];
            _start = new int[cap]; _count = new int[cap]; _left = new int[cap]; _right = new int[cap];
        }

        public bool IsLeaf(int node) => _left[node] < 0;
        public int Start(int node) => _start[node];
        public int Count(int node) => _count[node];
        public int Left(int node) => _left[node];
        public int Right(int node) => _right[node];
        public ReadOnlySpan<double> BoundsOf(int node) => new ReadOnlySpan<double>(_nb, node*6, 6);

        // Recursive build: node bounds, then a binned SAH split on the widest centroid axis.
        public int Build(int start, int count)
        {
            int node = NodeCount++;
            _start[node] = start;
            _count[node] = count;
            _left[node] = -1;
            _right[node] = -1;

            // Node AABB
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            double cMinX = double.MaxValue, cMinY = double.MaxValue, cMinZ = double.MaxValue;
            double cMaxX = double.MinValue, cMaxY = double.MinValue, cMaxZ = double.MinValue;
            for (int i = start; i < start + count; i++)
            {
                int t = _idx[i];
                if (_bmin[t*3] < minX) minX = _bmin[t*3]; if (_bmax[t*3] > maxX) maxX = _bmax[t*3];
                if (_bmin[t*3+1] < minY) minY = _bmin[t*3+1]; if (_bmax[t*3+1] > maxY) maxY = _bmax[t*3+1];
                if (_bmin[t*3+2] < minZ) minZ = _bmin[t*3+2]; if (_bmax[t*3+2] > maxZ) maxZ = _bmax[t*3+2];
                if (_cent[t*3] < cMinX) cMinX = _cent[t*3]; if (_cent[t*3] > cMaxX) cMaxX = _cent[t*3];
                if (_cent[t*3+1] < cMinY) cMinY = _cent[t*3+1]; if (_cent[t*3+1] > cMaxY) cMaxY = _cent[t*3+1];
                if (_cent[t*3+2] < cMinZ) cMinZ = _cent[t*3+2]; if (_cent[t*3+2] > cMaxZ) cMaxZ = _cent[t*3+2];
            }
            int nb = node*6;
            _nb[nb] = minX; _nb[nb+1] = minY; _nb[nb+2] = minZ;
            _nb[nb+3] = maxX; _nb[nb+4] = maxY; _nb[nb+5] = maxZ;

            // Bounds are stored before the leaf return, so leaves have boxes too.
            if (count <= MinLeaf) return node; // leaf

            // Split axis = largest centroid extent
            double dx = cMaxX - cMinX, dy = cMaxY - cMinY, dz = cMaxZ - cMinZ;
            // Ties go to the later axis, so a cube of equal extents splits on Z.
            int axis = dx > dy ? (dx > dz ? 0 : 2) : (dy > dz ? 1 : 2);
            double min = axis == 0 ? cMinX : axis == 1 ? cMinY : cMinZ;
            double ext = axis == 0 ? dx : axis == 1 ? dy : dz;

            int split = -1;

            if (ext > 1e-12)
            {
                // The last flag lets the split be declined when the set is small enough to stay a
                // leaf.
                split = BinnedSahSplit(start, count, axis, min, ext, HalfArea(maxX - minX, maxY - minY, maxZ - minZ), count <= MaxLeaf);
            }
            else if (count > MaxLeaf)
            {
                // Degenerate (cluster of co-located triangles): cannot bin; median by index.
                split = start + count / 2;
            }

            // Only reached for counts that may stay leaves.
            if (split < 0) return node; // no worthwhile split: keep as leaf

            _left[node] = Build(start, split - start);
            _right[node] = Build(split, start + count - split);
            return node;
        }

        // Half the surface area of a box with the given extents.
        private static double HalfArea(double dx, double dy, double dz) => dx*dy + dy*dz + dz*dx;
    }

    #endregion
}
