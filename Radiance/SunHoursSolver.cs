using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MetaFOAM;

namespace Radiance;

/// <summary>
/// Result of an annual simulation over a set of sample points.
/// </summary>
public sealed class SunHoursResult
{
    public double[] SunlitHours { get; init; } = Array.Empty<double>();

    /// <summary>SunlitHours / total simulated sun hours, 0..1.</summary>
    public double[] SunlitFraction { get; init; } = Array.Empty<double>();

    public int DaylightHours { get; init; }
    public int NightHours { get; init; }

    /// <summary>Shadow rays actually traced (after normal culling).</summary>
    public long RaysTraced { get; init; }
}

/// <summary>
/// Annual Sun Hours calculation over an explicit list of sun positions.
/// </summary>
public static class SunHoursSolver
{
    /// <summary>
    /// Builds sun vectors from the daylight hours of per-hour solar elevation and azimuth data.
    /// </summary>
    public static List<SunVector> SunVectorsFromWeather(IReadOnlyList<double> solarElevationDeg, IReadOnlyList<double> solarAzimuthDeg,
                                                        int startHour = 0, int endHour = 8760)
    {
        ArgumentNullException.ThrowIfNull(solarElevationDeg);
        ArgumentNullException.ThrowIfNull(solarAzimuthDeg);

        // Hours are clamped to both lists and to [startHour, endHour), so a short list ends the
        // range early.
        int from = Math.Max(0, startHour), to = Math.Min(Math.Min(solarElevationDeg.Count, solarAzimuthDeg.Count), endHour);
        var vectors = new List<SunVector>(Math.Max(0, to - from));
        for (int h = from; h < to; h++)
        {
            double el = solarElevationDeg[h];
            // Hours at or below zero elevation produce no vector and are not counted anywhere.
            if (el <= 0.0) continue; // below the horizon: night

            double theta = el*Math.PI/180.0, phi = solarAzimuthDeg[h]*Math.PI/180.0;
            double cosTheta = Math.Cos(theta);
            // Azimuth measured from +Y toward +X; for elevation 90 the vector is (0, 0, 1).
            vectors.Add(new SunVector(cosTheta*Math.Sin(phi), cosTheta*Math.Cos(phi), Math.Sin(theta)));
        }

        return vectors;
    }

    /// <summary>
    /// Runs the Sun Hours simulation.
    /// </summary>
    /// <param name="bvh">Acceleration structure over all scene surfaces.</param>
    /// <param name="points">Sample positions.</param>
    /// <param name="sunVectors">Direction towards the sun, one per simulated step.</param>
    /// <param name="normals">Surface normal at each point. Null skips the back-facing test and the lift.</param>
    /// <param name="offset">Distance to lift each point along its normal before casting.</param>
    /// <param name="hoursPerStep">Hours each simulated sun direction represents.</param>
    /// <param name="ct">Cancellation.</param>
    public static SunHoursResult Solve(ShadowBvh bvh, IReadOnlyList<Vec3> points, IReadOnlyList<SunVector> sunVectors,
                                       IReadOnlyList<Vec3>? normals = null, double offset = 0.01, double hoursPerStep = 1.0,
                                       CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bvh);
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(sunVectors);
        if (normals is not null && normals.Count != points.Count)
            throw new ArgumentException("one normal per point, or none", nameof(normals));

        // Merge identical sun directions, summing their hours.
        var seen = new Dictionary<(long, long, long), int>();
        var distinctDirs = new List<Vec3>();
        var distinctTotal = new List<double>();
        foreach (var sv in sunVectors)
        {
            // Zero vectors have no direction and are dropped before the hour totals.
            if (sv.IsZero) continue;

            var d = new Vec3(sv.X, sv.Y, sv.Z).Unitized();
            // Directions that agree to 1e-6 per component share a key and are traced once; the
            // first one seen is kept.
            var key = (Quantize(d.X), Quantize(d.Y), Quantize(d.Z));
            if (seen.TryGetValue(key, out int idx)) distinctTotal[idx] += hoursPerStep;
            else { seen[key] = distinctDirs.Count; distinctDirs.Add(d); distinctTotal.Add(hoursPerStep); }
        }

        var hours = new double[points.Count];
        var fraction = new double[points.Count];
        double totalHours = distinctTotal.Sum();
        long rays = 0;

        // Daylight counts every non-zero sun vector's hours, merged or not; the rest are night.
        int daylightHours = (int)Math.Round(totalHours);
        int nightHours = (int)Math.Round(sunVectors.Count * hoursPerStep - totalHours);
        if (distinctDirs.Count == 0 || points.Count == 0)
            return new SunHoursResult { SunlitHours = hours, SunlitFraction = fraction, DaylightHours = daylightHours, NightHours = nightHours, RaysTraced = 0 };

        var dirArray = new Vec3[distinctDirs.Count];
        var weightArray = new double[distinctDirs.Count];
        var sunRays = new ShadowBvh.SunRay[distinctDirs.Count];
        for (int i = 0; i < distinctDirs.Count; i++){dirArray[i] = distinctDirs[i]; weightArray[i] = distinctTotal[i]; sunRays[i] = new ShadowBvh.SunRay(distinctDirs[i]);}

        System.Threading.Tasks.Parallel.For(0, points.Count, new System.Threading.Tasks.ParallelOptions { CancellationToken = ct },
            () => 0L,
            (int i, System.Threading.Tasks.ParallelLoopState _, long localRays) =>
            {
                var p = points[i];
                bool upcast = normals is not null;
                // Normals are unitized so offset is a distance and the dot test is a true cosine
                // sign.
                var normal = upcast ? normals![i].Unitized() : default;
                double achieved = 0.0;
                Vec3 origin = upcast ? new Vec3(p.X + normal.X*offset, p.Y + normal.Y*offset, p.Z + normal.Z*offset) : p;

                for (int d = 0; d < dirArray.Length; d++)
                {
                    // Suns at or behind the surface plane are counted as unlit and trace no ray.
                    if (upcast && Vec3.Dot(normal, dirArray[d]) <= 0.0) continue; // back-facing sun: nothing to test

                    localRays++;
                    if (!bvh.IsOccluded(origin, in sunRays[d])) achieved += weightArray[d];
                }

                hours[i] = achieved;
                // Fraction is over all daylight hours, including back-facing ones, so a vertical
                // wall stays below 1.
                fraction[i] = totalHours > 0.0 ? achieved/totalHours : 0.0;
                return localRays;
            },
            local => System.Threading.Interlocked.Add(ref rays, local));

        return new SunHoursResult
        {
            SunlitHours = hours,
            SunlitFraction = fraction,
            DaylightHours = daylightHours,
            NightHours = nightHours,
            RaysTraced = rays,
        };
    }

    // Snaps a direction component to a 1e-6 grid for the merge key.
    private static long Quantize(double v) => (long)Math.Round(v * 1_000_000.0);

    /// <summary>Flattens a mesh into the 9-double-per-triangle layout ShadowBvh expects, in mesh coordinates.</summary>
    public static double[] TrianglesFrom(MetaFOAM.STLMesh mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);

        var result = new double[mesh.Faces.Count * 9];
        for (int i = 0; i < mesh.Faces.Count; i++)
        {
            var face = mesh.Faces[i];
            for (int v = 0; v < 3; v++)
            {
                // Faces are taken as triangles; only the first three indices of each face are
                // read.
                var vertex = mesh.Vertices[face[v]];
                result[i*9 + v*3 + 0] = vertex[0];
                result[i*9 + v*3 + 1] = vertex[1];
                result[i*9 + v*3 + 2] = vertex[2];
            }
        }
        return result;
    }
}
