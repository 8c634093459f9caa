/*
 * Estimates, for each probe point, what share of its view each polygon takes, testing every
 * probe–polygon pair for occlusion, and writes the normalized result into the probe.
 * BuildVFToProbes fills each probe's per-polygon array and then averages those arrays into each
 * polygon's SeenByProbes. BuildVFToProbesByMaterial must run after it, since it sums the same
 * arrays by surface type.
 */
using System.Threading;
using System.Linq;
using MetaFOAM;

namespace Radiance;

public class ViewFactorSolver
{
    public List<string> UniqueSurfaceTypesInModel { get; private set; } = new();

    public ViewFactorSolver(IReadOnlyList<RadProbe> probes, IReadOnlyList<RadPolygon> polys)
    {
        Probes = probes;
        Polys = polys;
    }

    public IReadOnlyList<RadProbe> Probes { get; }
    public IReadOnlyList<RadPolygon> Polys { get; }

    /// <summary>
    /// Treats the polygon as a small patch at its centroid, with the factor equal to cos(angle at
    /// the polygon) × area ÷ (4π d²); a polygon of area 1 facing a probe at distance 2 gives about
    /// 0.0199. The factor is zero when the probe is closer than 0.1, lies behind the polygon's
    /// normal, or the factor is below 1e-5. That last check skips the occlusion test for negligible
    /// patches.
    /// </summary>
    public double FFactorProbe(Vec3 probePt, RadPolygon p1, IOcclusionTester occlusion)
    {
        Vec3 p1Pt = p1.Centroid;
        Vec3 normalToP1 = p1.Normal;

        Vec3 vecP1Probe = p1Pt - probePt;
        double squareDist = vecP1Probe.X * vecP1Probe.X + vecP1Probe.Y * vecP1Probe.Y + vecP1Probe.Z * vecP1Probe.Z;
        if (squareDist < 0.01) return 0;

        double probeDist = Math.Sqrt(squareDist);
        Vec3 vecDirProbeToP1 = vecP1Probe / probeDist;
        double cosRecvAngle = -Vec3.Dot(vecP1Probe, normalToP1) / probeDist;
        if (cosRecvAngle < 0.0001) return 0;

        double finalFFactor = cosRecvAngle / (4.0 * Math.PI * squareDist) * p1.Area;
        if (finalFFactor < 0.00001) return 0;

        // Both ray ends are moved 0.01 off their surfaces, along the polygon normal and from the
        // probe toward the polygon, so the ray starts on neither surface.
        Vec3 reference0 = p1Pt + 0.01 * normalToP1;
        Vec3 endpoint0 = probePt + 0.01 * vecDirProbeToP1;

        if (occlusion.Occluded(reference0, endpoint0)) return 0;
        return finalFFactor;
    }

    public void BuildVFToProbes(IOcclusionTester occlusion, CancellationToken ct = default, Action<int, int> onProgress = null)
    {
        int total = Probes.Count;
        int done = 0;
        // Progress is reported about every twentieth of the probes and on the last one. Reports
        // come from worker threads, and Interlocked keeps the count exact.
        int stride = Math.Max(1, total / 20);
        Parallel.For(0, Probes.Count, new ParallelOptions { CancellationToken = ct }, i =>
        {
            var probe = Probes[i];
            probe.VFtoPolys = new double[Polys.Count];
            Vec3 pt = probe.Point;
            double sum = 0;

            for (int j = 0; j < Polys.Count; j++)
            {
                double f = FFactorProbe(pt, Polys[j], occlusion);
                probe.VFtoPolys[j] = f;
                sum += f;
            }

            // Factors are rescaled to sum to 1 for each probe; a probe that sees nothing keeps all
            // zeros.
            if (sum > 0)
            {
                double inv = 1.0 / sum;
                for (int j = 0; j < Polys.Count; j++)
                    probe.VFtoPolys[j] *= inv;
            }

            if (onProgress is not null)
            {
                int d = Interlocked.Increment(ref done);
                if (d % stride == 0 || d == total) onProgress(d, total);
            }
        });
        // Runs only after every probe has finished; a cancelled run throws out of Parallel.For
        // before reaching this line.
        FindPolysSeenByProbes();
    }

    public void BuildVFToProbesByMaterial()
    {
        // Surface types are indexed in order of first appearance, and the list of type names is
        // replaced on each call.
        var uniqueTypes = Polys.Select(s => s.Type).Distinct().ToList();
        UniqueSurfaceTypesInModel = uniqueTypes.Select(t => t.ToString()).ToList();

        var typeIndex = new Dictionary<RadiationSurfaceType, int>(uniqueTypes.Count);
        for (int i = 0; i < uniqueTypes.Count; i++) typeIndex[uniqueTypes[i]] = i;

        var polyTypeIndices = new int[Polys.Count];
        for (int j = 0; j < Polys.Count; j++) polyTypeIndices[j] = typeIndex[Polys[j].Type];

        int typeCount = UniqueSurfaceTypesInModel.Count;
        Parallel.For(0, Probes.Count, i =>
        {
            var probe = Probes[i];
            probe.VFtoMaterial = new Dictionary<string, double>(typeCount);

            var accum = new double[typeCount];
            double total = 0;
            for (int j = 0; j < Polys.Count; j++)
            {
                double f = probe.VFtoPolys[j];
                accum[polyTypeIndices[j]] += f;
                total += f;
            }

            // Each probe gets an entry for every type; the entries are normalized to sum to 1, or
            // are all zeros if the probe sees nothing.
            if (total > 0)
            {
                double inv = 1.0 / total;
                for (int t = 0; t < typeCount; t++)
                    probe.VFtoMaterial.Add(UniqueSurfaceTypesInModel[t], accum[t] * inv);
            }
            else
            {
                for (int t = 0; t < typeCount; t++)
                    probe.VFtoMaterial.Add(UniqueSurfaceTypesInModel[t], 0);
            }
        });
    }

    /// <summary>
    /// Adds every probe's factor toward polygon j onto the polygon's current SeenByProbes and
    /// divides the sum by the probe count; a zero sum leaves the value as it was.
    /// </summary>
    public void FindPolysSeenByProbes()
    {
        Parallel.For(0, Polys.Count, j =>
        {
            double seen = Polys[j].SeenByProbes;
            for (int i = 0; i < Probes.Count; i++)
                seen += Probes[i].VFtoPolys[j];
            if (seen != 0) Polys[j].SeenByProbes = seen / Probes.Count;
        });
    }
}
