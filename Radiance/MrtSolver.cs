using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using MetaFOAM;

namespace Radiance;

/// <summary>
/// The MRT calculation stages: direct shortwave, long-wave and their total. They depend only on
/// MetaFOAM and model types — no UI — so every caller runs the same code instead of a copy.
/// </summary>
public static class MrtSolver
{
    /// <summary>
    /// Every weather series and per-hour array must hold at least this many entries, or indexing
    /// throws.
    /// </summary>
    private const int HoursPerYear = 8760;

    /// <summary>
    /// Direct shortwave MRT. Per probe, each sun position is tested against the occlusion layer; the
    /// surviving cosine weight times that hour's direct normal radiation (W/m²) gives DirRad, and the
    /// diffuse horizontal radiation times the probe's sky view factor is added for TotalRad. The standing
    /// solar-gain MRT increment is then computed from both.
    ///
    /// <para>The weather series are indexed by hour of the year and must hold 8760 entries.</para>
    /// </summary>
    /// <param name="sunVisibility"><see cref="NoOcclusion"/> disables shading.</param>
    public static void ComputeDirectShortwave(
        IReadOnlyList<RadProbe> probes,
        SunVector[] sunPositions,
        IReadOnlyList<double> solarElevation,
        IReadOnlyList<double> directNormalRad,
        IReadOnlyList<double> diffuseHorizontalRad,
        IOcclusionTester sunVisibility)
    {
        var solarGeometry = new SolarGeometry();
        var hourToSunIdx = new int[HoursPerYear];
        int month = 0, day = 0, hourOfDay = 0;
        for (int hour = 0; hour < HoursPerYear; hour++)
        {
            solarGeometry.HourOfYear_To_MDH(hour, ref month, ref day, ref hourOfDay);
            // Month (0-11) * 24 + hour picks one of the 12 x 24 monthly sun vectors, which
            // sunPositions must hold.
            hourToSunIdx[hour] = month * 24 + hourOfDay;
        }

        // Each iteration writes only its own probe, but HitsAlongRay is called from many threads
        // at once, so an IOcclusionTester must allow concurrent calls.
        Parallel.For(0, probes.Count, i =>
        {
            var probe = probes[i];
            probe.TotalRad  = new float[HoursPerYear];
            probe.DirRad    = new float[HoursPerYear];

            // One visibility + cosine per distinct sun position; each hour maps onto one of them.
            var cosine = new double[sunPositions.Length];
            for (int s = 0; s < sunPositions.Length; s++)
            {
                var sv = sunPositions[s];
                // A zero sun vector keeps cosine 0, so that hour gets no direct radiation.
                if (sv.IsZero) continue;
                var sunDir = new Vec3(sv.X, sv.Y, sv.Z);

                // A blocked sun position also keeps cosine 0.
                if (sunVisibility.HitsAlongRay(probe.Point, sunDir))
                    continue;

                double cosAngle = Vec3.Dot(probe.Normal, sunDir);
                // A sun behind the probe's surface plane is clamped to 0 instead of subtracting
                // radiation.
                cosine[s] = cosAngle < 0 ? 0 : cosAngle;
            }

            // Without a VFtoMaterial map or a "Sky" entry the sky view factor stays 0, so the
            // probe gets no diffuse radiation.
            double skyViewFactor = 0.0;
            probe.VFtoMaterial?.TryGetValue("Sky", out skyViewFactor);

            for (int hour = 0; hour < HoursPerYear; hour++)
            {
                double effectiveAngle = cosine[hourToSunIdx[hour]];

                // Example: DNR 800 W/m² at cosine 0.5 gives 400. DHI 100 with sky view factor 0.4
                // gives 40. TotalRad is 440.
                float directRad  = (float)(directNormalRad[hour]    * effectiveAngle);
                float diffuseRad = (float)(diffuseHorizontalRad[hour] * skyViewFactor);
                probe.TotalRad[hour] = directRad + diffuseRad;
                probe.DirRad[hour]   = directRad;
            }
        });

        // Per-hour solar gain for the standing posture. The coefficients depend only on the solar elevation,
        // so they are computed once, outside the probe loop.
        double[] kDir = SolarGain.PrecomputeStandingCoefficients(solarElevation, out double kDiff);
        // This must run after the loop above, because it reads the TotalRad and DirRad that loop
        // filled.
        Parallel.For(0, probes.Count, i =>
            probes[i].SolarGain_dMRT = SolarGain.ComputeStanding(
                kDir, kDiff, probes[i].TotalRad, probes[i].DirRad));
    }

    /// <summary>
    /// Long-wave MRT. Per probe per hour: MRT = Σ VFᵢ·Tᵢ, the view-factor-weighted surface temperatures.
    /// A surface uses its coupled EnergyPlus temperature where one was mapped; otherwise sky surfaces take the
    /// sky temperature, temperature-input surfaces their override, and all others the ambient temperature.
    /// </summary>
    public static void ComputeLongWaveMrt(
        IReadOnlyList<RadProbe> probes,
        IReadOnlyList<RadPolygon> polys,
        double[] skyTemperature,       
        double[] ambientTemperature)
    {
        Parallel.For(0, probes.Count, i =>
        {
            var pr = probes[i];
            // Each call replaces the previous array. The result is Σ VF·T, which is a weighted
            // mean only when a probe's view factors sum to 1.
            pr.LongWave_MRT = new float[HoursPerYear];
            float vfEnv = 0f, vfSky = 0f;

            // VFtoPolys is index-aligned with polys, so polys needs at least as many entries.
            for (int j = 0; j < pr.VFtoPolys.Length; j++)
            {
                float vf = (float)pr.VFtoPolys[j];
                // Zero and negative view factors are ignored.
                if (vf <= 0f) continue;

                var p = polys[j];
                // A surface with no EnergyPlus series falls through to the sky temperature, its
                // TemperatureInput override, else the weather ambient.
                if (p.SurfaceTemperature != null) AddWeighted(pr.LongWave_MRT, p.SurfaceTemperature, vf);
                else if (p.Type == RadiationSurfaceType.Sky)                                              vfSky += vf;
                else if (p.SimulationType == SimulationType.TemperatureInput && p.TemperatureOverride != null)
                                                                                                           AddWeighted(pr.LongWave_MRT, p.TemperatureOverride, vf);
                else vfEnv += vf;
            }

            // Sky and ambient weights are summed over surfaces and applied once. Example: vfSky
            // 0.3 with sky 5 °C adds 1.5 °C to that hour.
            if (vfSky > 0f) AddWeighted(pr.LongWave_MRT, skyTemperature, vfSky);
            if (vfEnv > 0f) AddWeighted(pr.LongWave_MRT, ambientTemperature, vfEnv);
        });
    }

    /// <summary>Sum long-wave + solar gain into one annual matrix.</summary>
    public static void ComputeMrtTotal(IReadOnlyList<RadProbe> probes)
    {
        Parallel.For(0, probes.Count, i =>
        {
            var probe = probes[i];
            var total = new float[HoursPerYear];
            var lw = probe.LongWave_MRT;
            var solG = probe.SolarGain_dMRT;

            for (int h = 0; h < HoursPerYear; h++)
            {
                // A missing long-wave or solar-gain series counts as 0. Both stages must therefore
                // run before this one, or the total is silently partial.
                float val = lw != null ? lw[h] : 0f;
                if (solG != null) val += solG[h];
                total[h] = val;
            }

            probe.Mrt = total;
        });
    }

    /// <summary>
    /// The loop runs over mrt.Length (8760). Shorter temperature arrays throw, and extra entries in
    /// longer ones are ignored.
    /// </summary>
    private static void AddWeighted(float[] mrt, float[] temps, float vf)
    {
        for (int t = 0; t < mrt.Length; t++) mrt[t] += temps[t] * vf;
    }

    private static void AddWeighted(float[] mrt, double[] temps, float vf)
    {
        for (int t = 0; t < mrt.Length; t++) mrt[t] += (float)(temps[t] * vf);
    }
}
