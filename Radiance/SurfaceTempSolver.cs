/*
 * Turns hourly weather and a surface's tilt, azimuth and wall assembly into an hourly surface
 * temperature series by forming sol-air temperatures and passing them to the admittance solver.
 * ComputeAnnual does this in one pass. BuildGlobalBasis and BuildOrientation split the same inputs
 * into separately solved pieces: a basis that depends only on weather and assembly, plus
 * per-orientation terms added on top. SurfaceTempOrientation.ForSkyView later recombines those
 * pieces for a chosen sky view, using the same scaling that ComputeAnnual applies. Every path
 * reads the weather-derived sky temperature, convective coefficient and zenith series from one
 * cache shared across calls.
 */
using System.Runtime.CompilerServices;
using MetaFOAM;

namespace Radiance;

public static class SurfaceTempSolver
{
    /// <summary>
    /// Keyed by the Weather instance itself, so each weather object has its derived series computed
    /// once and the entry goes away with that object. Changing a Weather's arrays after first use
    /// leaves the cached series as they were.
    /// </summary>
    private static readonly ConditionalWeakTable<Weather, WeatherSeries> WeatherSeriesCache = [];

    /// <summary>
    /// Hourly arrays derived from one Weather, indexed the same way as its dry-bulb temperatures.
    /// </summary>
    private sealed class WeatherSeries
    {
        public double[] TSky;
        public double[] Hc;
        public double[] SolarZenith;
    }

    private static WeatherSeries GetWeatherSeries(Weather weather)
    {
        return WeatherSeriesCache.GetValue(weather, w =>
        {
            // The hour count comes from DryBulbTemp, so SolarElevation must have at least that
            // many entries.
            int n = w.DryBulbTemp.Length;
            var solarZenith = new double[n];
            for (int h = 0; h < n; h++)
                solarZenith[h] = 90.0 - w.SolarElevation[h];

            return new WeatherSeries
            {
                TSky = SurfaceTempSolar.SkyTemperatureC(w.SkyRadiation),
                Hc = SurfaceTempConvection.HConvective(w.WindSpeed),
                SolarZenith = solarZenith,
            };
        });
    }

    public static double[] ComputeAnnual(
        Weather weather,
        double tilt,
        double azimuth,
        SurfaceTempAssembly assembly,
        double tInternal,
        IReadOnlyList<double> skyView = null)
    {
        int n = weather.DryBulbTemp.Length;
        var series = GetWeatherSeries(weather);
        double[] tSky = series.TSky;
        double[] hc = series.Hc;
        double[] solarZenith = series.SolarZenith;

        // Splits the radiation on the tilted plane into beam, sky-diffuse and ground-reflected
        // parts, each an hourly array.
        var (beam, diffuse, reflected) = SurfaceTempIrradiance.Transpose(
            tilt, azimuth, solarZenith, weather.SolarAzi,
            weather.DirectNormalRadiation, weather.GHorRadiation,
            weather.DiffuseHorizontalRadiation);

        double ideal = SurfaceTempSolar.IdealSkyViewFactor(tilt);
        var irradianceSum = new double[n];
        for (int h = 0; h < n; h++)
        {
            // Obstruction dims only beam and sky-diffuse light, in proportion to how much of the
            // ideal sky view remains. With an ideal of 0.5, a sky view of 0.25 gives a scale of
            // 0.5, and a view of 0.8 is clamped to 1. Ground-reflected light is never scaled.
            double viewScale = skyView != null ? ViewScale(skyView[h], ideal) : 1.0;
            irradianceSum[h] = viewScale * (beam[h] + diffuse[h]) + reflected[h];
        }

        var perSkyView = new double[n];
        for (int h = 0; h < n; h++)
        {
            // Longwave exchange mixes sky and air temperature by the view factor, capped at the
            // ideal one: a view of 0.5 with the sky at -10 and the air at 10 gives 0.
            double effectiveView = skyView != null
                ? Math.Min(skyView[h], ideal)
                : ideal;
            perSkyView[h] = effectiveView * tSky[h] + (1.0 - effectiveView) * weather.DryBulbTemp[h];
        }
        var solAir = SurfaceTempSolar.SolAirTemperature(
            weather.DryBulbTemp, perSkyView, irradianceSum, assembly.Absorptivity, hc);

        return SurfaceTempAdmittanceSolver.SolveSurfaceTemperature(solAir, assembly, tInternal);
    }

    private static double ViewScale(double actual, double ideal)
    {
        // Guards the division when the ideal view is zero or negative by returning an unscaled
        // factor.
        if (ideal <= 0) return 1.0;
        return Math.Clamp(actual / ideal, 0.0, 1.0);
    }

    /// <summary>
    /// Solves the orientation-independent pieces once per weather and assembly so that many
    /// orientations can reuse them. These are the air-only response with the real internal
    /// temperature, plus responses to sky-temperature longwave, diffuse horizontal and global
    /// horizontal radiation. Each response is a difference from the air-only sol-air and is solved
    /// with an internal temperature of zero.
    /// </summary>
    public static SurfaceTempGlobalBasis BuildGlobalBasis(
        Weather weather, SurfaceTempAssembly assembly, double tInternal)
    {
        int n = weather.DryBulbTemp.Length;
        var series = GetWeatherSeries(weather);
        double[] hc = series.Hc;
        double[] tAir = weather.DryBulbTemp;

        var zero = new double[n];
        var diffuseNonNeg = new double[n];
        var globalNonNeg = new double[n];
        for (int h = 0; h < n; h++)
        {
            // Negative radiation readings are clipped to zero before use.
            diffuseNonNeg[h] = Math.Max(0.0, weather.DiffuseHorizontalRadiation[h]);
            globalNonNeg[h] = Math.Max(0.0, weather.GHorRadiation[h]);
        }

        // Putting air temperature in the sky slot and using no radiation gives a reference
        // sol-air. The three calls that follow each change one input, so each delta isolates that
        // input.
        var solAirAirOnly = SurfaceTempSolar.SolAirTemperature(tAir, tAir, zero, assembly.Absorptivity, hc);
        var solAirSkyOnly = SurfaceTempSolar.SolAirTemperature(tAir, series.TSky, zero, assembly.Absorptivity, hc);
        var solAirPerDiffuse = SurfaceTempSolar.SolAirTemperature(tAir, tAir, diffuseNonNeg, assembly.Absorptivity, hc);
        var solAirPerGlobal = SurfaceTempSolar.SolAirTemperature(tAir, tAir, globalNonNeg, assembly.Absorptivity, hc);

        var deltaSkyOnly = new double[n];
        var deltaPerDiffuse = new double[n];
        var deltaPerGlobal = new double[n];
        for (int h = 0; h < n; h++)
        {
            deltaSkyOnly[h] = solAirSkyOnly[h] - solAirAirOnly[h];
            deltaPerDiffuse[h] = solAirPerDiffuse[h] - solAirAirOnly[h];
            deltaPerGlobal[h] = solAirPerGlobal[h] - solAirAirOnly[h];
        }

        // Argument order matters: the sky-only delta becomes PerView, the diffuse delta becomes
        // PerSkyDiffuse and the global delta becomes PerGroundDiffuse.
        return new SurfaceTempGlobalBasis(
            SurfaceTempAdmittanceSolver.SolveSurfaceTemperature(solAirAirOnly, assembly, tInternal),
            SurfaceTempAdmittanceSolver.SolveSurfaceTemperature(deltaSkyOnly, assembly, 0.0),
            SurfaceTempAdmittanceSolver.SolveSurfaceTemperature(deltaPerDiffuse, assembly, 0.0),
            SurfaceTempAdmittanceSolver.SolveSurfaceTemperature(deltaPerGlobal, assembly, 0.0));
    }

    /// <summary>
    /// With a basis, only the beam term depends on this orientation and is solved here; the
    /// sky-diffuse and ground pieces come from the basis, scaled by factors that depend only on
    /// tilt. Without a basis, the full calculation runs for this orientation alone.
    /// </summary>
    public static SurfaceTempOrientation BuildOrientation(
        Weather weather,
        double tilt,
        double azimuth,
        SurfaceTempAssembly assembly,
        double tInternal,
        SurfaceTempGlobalBasis global = null)
    {
        if (global == null)
            return BuildOrientationAlone(weather, tilt, azimuth, assembly, tInternal);

        int n = weather.DryBulbTemp.Length;
        var series = GetWeatherSeries(weather);
        double[] hc = series.Hc;
        double[] tAir = weather.DryBulbTemp;

        double[] beam = SurfaceTempIrradiance.TransposeDirect(
            tilt, azimuth, series.SolarZenith, weather.SolarAzi, weather.DirectNormalRadiation);

        var zero = new double[n];
        var solAirAirOnly = SurfaceTempSolar.SolAirTemperature(tAir, tAir, zero, assembly.Absorptivity, hc);
        var solAirWithBeam = SurfaceTempSolar.SolAirTemperature(tAir, tAir, beam, assembly.Absorptivity, hc);

        var deltaDirect = new double[n];
        for (int h = 0; h < n; h++)
            deltaDirect[h] = solAirWithBeam[h] - solAirAirOnly[h];

        // Solved with an internal temperature of zero so that the internal temperature is counted
        // once, through the basis air-only series.
        double[] deltaDirectT = SurfaceTempAdmittanceSolver.SolveSurfaceTemperature(deltaDirect, assembly, 0.0);

        double skyFactor = SurfaceTempIrradiance.SkyDiffuseFactor(tilt);
        double gndFactor = SurfaceTempIrradiance.GroundDiffuseFactor(tilt);

        var baseSeries = new double[n];
        var perScale = new double[n];
        for (int h = 0; h < n; h++)
        {
            // Ground-reflected radiation goes into the base series, which sky view never scales.
            // Beam and sky diffuse form the part that ForSkyView scales, matching ComputeAnnual.
            baseSeries[h] = global.AirOnly[h] + gndFactor * global.PerGroundDiffuse[h];
            perScale[h] = deltaDirectT[h] + skyFactor * global.PerSkyDiffuse[h];
        }

        // PerView is the basis array itself, shared by every orientation built from the same
        // basis.
        return new SurfaceTempOrientation(
            baseSeries,
            perScale,
            global.PerView,
            SurfaceTempSolar.IdealSkyViewFactor(tilt));
    }

    /// <summary>
    /// Builds the same three series from this orientation's full transposition. Ground-reflected
    /// radiation is present in all three sol-air calls, so it cancels out of both deltas and
    /// remains only in the base.
    /// </summary>
    private static SurfaceTempOrientation BuildOrientationAlone(
        Weather weather, double tilt, double azimuth,
        SurfaceTempAssembly assembly, double tInternal)
    {
        int n = weather.DryBulbTemp.Length;
        var series = GetWeatherSeries(weather);
        double[] hc = series.Hc;
        double[] tAir = weather.DryBulbTemp;

        var (beam, diffuse, reflected) = SurfaceTempIrradiance.Transpose(
            tilt, azimuth, series.SolarZenith, weather.SolarAzi,
            weather.DirectNormalRadiation, weather.GHorRadiation,
            weather.DiffuseHorizontalRadiation);

        var solAirAirOnly = SurfaceTempSolar.SolAirTemperature(tAir, tAir, reflected, assembly.Absorptivity, hc);

        var combinedIrrad = new double[n];
        for (int h = 0; h < n; h++)
            combinedIrrad[h] = reflected[h] + beam[h] + diffuse[h];
        var solAirAll = SurfaceTempSolar.SolAirTemperature(tAir, tAir, combinedIrrad, assembly.Absorptivity, hc);

        var solAirSkyOnly = SurfaceTempSolar.SolAirTemperature(tAir, series.TSky, reflected, assembly.Absorptivity, hc);

        var deltaScalable = new double[n];
        var deltaSkyOnly = new double[n];
        for (int h = 0; h < n; h++)
        {
            deltaScalable[h] = solAirAll[h] - solAirAirOnly[h];
            deltaSkyOnly[h] = solAirSkyOnly[h] - solAirAirOnly[h];
        }

        return new SurfaceTempOrientation(
            SurfaceTempAdmittanceSolver.SolveSurfaceTemperature(solAirAirOnly, assembly, tInternal),
            SurfaceTempAdmittanceSolver.SolveSurfaceTemperature(deltaScalable, assembly, 0.0),
            SurfaceTempAdmittanceSolver.SolveSurfaceTemperature(deltaSkyOnly, assembly, 0.0),
            SurfaceTempSolar.IdealSkyViewFactor(tilt));
    }
}

/// <summary>
/// Orientation-independent hourly responses produced by BuildGlobalBasis and consumed by
/// BuildOrientation; the arrays are held as given.
/// </summary>
public sealed class SurfaceTempGlobalBasis
{
    internal SurfaceTempGlobalBasis(
        double[] airOnly,
        double[] perView,
        double[] perSkyDiffuse,
        double[] perGroundDiffuse)
    {
        AirOnly = airOnly;
        PerView = perView;
        PerSkyDiffuse = perSkyDiffuse;
        PerGroundDiffuse = perGroundDiffuse;
    }

    internal double[] AirOnly { get; }

    internal double[] PerView { get; }

    internal double[] PerSkyDiffuse { get; }

    internal double[] PerGroundDiffuse { get; }
}

/// <summary>
/// Hourly surface temperature for one orientation, stored as a base series plus two series that are
/// scaled by sky view when evaluated.
/// </summary>
public sealed class SurfaceTempOrientation
{
    private readonly double[] _base;
    private readonly double[] _perScale;
    private readonly double[] _perView;

    internal SurfaceTempOrientation(
        double[] baseSeries,
        double[] perScale,
        double[] perView,
        double idealSkyView)
    {
        _base = baseSeries;
        _perScale = perScale;
        _perView = perView;
        IdealSkyView = idealSkyView;
    }

    public double IdealSkyView { get; }

    public int HourCount => _base.Length;

    /// <summary>
    /// Result is base + scale × perScale + effective × perView, the same weighting ComputeAnnual
    /// uses with one constant sky view. With an ideal of 0.5 and a view of 0.3, the scale is 0.6
    /// and the effective view is 0.3. With no value, the scale is 1 and the effective view is the
    /// ideal.
    /// </summary>
    public double[] ForSkyView(double? skyView)
    {
        double viewScale = skyView.HasValue
            ? ViewScale(skyView.Value, IdealSkyView)
            : 1.0;
        double viewEffective = skyView.HasValue
            ? Math.Min(skyView.Value, IdealSkyView)
            : IdealSkyView;

        var result = new double[_base.Length];
        for (int h = 0; h < result.Length; h++)
            result[h] = _base[h] + viewScale * _perScale[h] + viewEffective * _perView[h];
        return result;
    }

    /// <summary>
    /// Same clamped ratio as SurfaceTempSolver.ViewScale; a change to one must be mirrored in the
    /// other for the two paths to give equal results.
    /// </summary>
    private static double ViewScale(double actual, double ideal)
    {
        if (ideal <= 0) return 1.0;
        return Math.Clamp(actual / ideal, 0.0, 1.0);
    }
}
