/*
 * Tests the EPW reader, solar geometry, the sky temperature model, the MRT solver stages and the
 * SurfaceTemp batch planner, using the synthetic weather year and hand-built probes. The solver
 * stages are called directly. ComputeDirectShortwave fills each probe's direct and total radiation
 * and solar MRT gain from a 288-entry table indexed month × 24 + hour. ComputeLongWaveMrt weights
 * surface temperatures by view factor. ComputeMrtTotal then adds the solar gain to the long-wave
 * MRT.
 */
using System.Globalization;
using MetaFOAM;
using Xunit;

namespace Radiance.Tests;

/// <summary>The EPW reader, solar geometry, sky temperature and the MRT solver stages.</summary>
public class WeatherAndSolverTests
{
    [Fact]
    public void Weather_reads_every_column_and_places_the_sun()
    {
        var w = new Weather(TestData.Epw);

        Assert.Equal(8760, w.DryBulbTemp.Length);
        Assert.Equal(8760, w.SolarAzi.Length);
        // An EPW has eight header lines, so skipping 8 + 4300 lines lands on hour index 4300; the
        // field indexes follow the EPW column order.
        string[] row = File.ReadLines(TestData.Epw).Skip(8 + 4300).First().Split(',');
        double F(int i) => double.Parse(row[i], CultureInfo.InvariantCulture);
        Assert.Equal(F(6), w.DryBulbTemp[4300]);
        Assert.Equal(F(7), w.DewPointTemp[4300]);
        Assert.Equal(F(8), w.RelativeHumidity[4300]);
        Assert.Equal(F(12), w.SkyRadiation[4300]);
        Assert.Equal(F(13), w.GHorRadiation[4300]);
        Assert.Equal(F(14), w.DirectNormalRadiation[4300]);
        Assert.Equal(F(15), w.DiffuseHorizontalRadiation[4300]);
        Assert.Equal(F(21), w.WindSpeed[4300]);
        Assert.Equal(F(23), w.OpaqSkyCover[4300]);

        // 21 March at 40° N: the sun culminates near 90° − 40° in the south.
        int day = 79;
        int noon = Enumerable.Range(day * 24, 24).MaxBy(h => w.SolarElevation[h]);
        Assert.InRange(w.SolarElevation[noon], 48.0, 51.0);
        Assert.InRange(w.SolarAzi[noon], 165.0, 195.0);
        // At 01:00 and 23:00 on that day the sun must be below the horizon.
        Assert.True(w.SolarElevation[day * 24 + 1] < 0);
        Assert.True(w.SolarElevation[day * 24 + 23] < 0);
        Assert.InRange(w.SolarAzi[day * 24 + 8], 90.0, 135.0); // morning sun in the south-east
    }

    [Fact]
    public void Weather_names_what_is_wrong_with_a_broken_file()
    {
        string dir = TestData.NewDir();
        string notEpw = Path.Combine(dir, "a.epw");
        File.WriteAllText(notEpw, "name,value\n1,2\n");
        // A file without the LOCATION header must fail with a message that names it.
        Assert.Contains("LOCATION", Assert.Throws<InvalidDataException>(() => new Weather(notEpw)).Message);

        string truncated = Path.Combine(dir, "b.epw");
        // Eighteen lines are eight header lines plus ten hourly rows, and the error message
        // reports that count.
        File.WriteAllLines(truncated, File.ReadLines(TestData.Epw).Take(18));
        Assert.Contains("10 hourly rows", Assert.Throws<InvalidDataException>(() => new Weather(truncated)).Message);
    }

    [Fact]
    public void MonthDayHour_mapping_feeds_the_solvers_monthly_sun_index()
    {
        var g = new SolarGeometry();
        int m = -1, d = -1, h = -1;
        // Months are zero-based and days one-based: 31 × 24 + 5 is 1 February at 05:00, giving (1,
        // 1, 5), and hour 8759 gives (11, 31, 23).
        g.HourOfYear_To_MDH(31 * 24 + 5, ref m, ref d, ref h);
        Assert.Equal((1, 1, 5), (m, d, h));
        g.HourOfYear_To_MDH(8759, ref m, ref d, ref h);
        Assert.Equal((11, 31, 23), (m, d, h));

        // Only the June 12:00 sun is set: the solver lights exactly June's thirty noon hours.
        var suns = new SunVector[288];
        // Index 5 × 24 + 12 is month 5, June, at hour 12.
        suns[5 * 24 + 12] = new SunVector(0, 0, 1);
        var probe = new RadProbe { Point = new Vec3(0, 0, 0), Normal = new Vec3(0, 0, 1) };
        var flat = Enumerable.Repeat(100.0, 8760).ToArray();
        MrtSolver.ComputeDirectShortwave(new[] { probe }, suns, flat, flat, flat, new NoOcclusion());
        var lit = Enumerable.Range(0, 8760).Where(i => probe.DirRad[i] > 0).ToList();
        Assert.Equal(30, lit.Count);
        Assert.All(lit, i => Assert.Equal(12, i % 24));
        // 31 + 28 + 31 + 30 + 31 = 151 days come before June, so the first lit hour is 151 × 24 +
        // 12 = 3636.
        Assert.Equal(151 * 24 + 12, lit[0]);

        var w = new Weather(TestData.Epw);
        var monthly = g.GetMonthlyRepresentativeSunVectors(w.SolarElevation, w.SolarAzi, 3.0);
        Assert.Equal(288, monthly.Length);
        // January at 02:00 has no sun, so its vector is zero.
        Assert.True(monthly[0 * 24 + 2].IsZero);
        Assert.True(monthly[5 * 24 + 12].Z > 0.9);
        Assert.True(monthly[5 * 24 + 8].X > 0); // June morning sun stands in the east
    }

    [Fact]
    public void SkyTemperature_follows_Clark_Allen_and_fills_a_missing_dew_point()
    {
        // The first array holds the dew point; 99.9 in the second hour is treated as missing and
        // filled from the other inputs.
        var sky = new SkyTemperatureModel(new[] { 10.0, 99.9 }, new[] { 20.0, 20.0 }, new[] { 5.0, 5.0 }, new[] { 52.6, 52.6 }, true);
        Assert.Equal(9.429, sky.Temperature[0], 2);
        // 52.6 % at 20 °C is a dew point of about 10 °C.
        Assert.Equal(9.429, sky.Temperature[1], 0);

        var kelvin = new SkyTemperatureModel(new[] { 10.0 }, new[] { 20.0 }, new[] { 5.0 }, new[] { 50.0 }, false);
        // The last argument picks the unit: with false the result is the true case plus 273.15, so
        // true yields Celsius and false Kelvin.
        Assert.Equal(sky.Temperature[0] + 273.15, kelvin.Temperature[0], 6);
    }

    private sealed class AlwaysBlocked : IOcclusionTester
    {
        /// <summary>
        /// Reports every ray and segment as blocked, so no direct sun reaches the probe.
        /// </summary>
        public bool Occluded(Vec3 from, Vec3 to) => true;
        public bool HitsAlongRay(Vec3 origin, Vec3 direction) => true;
    }

    [Fact]
    public void Direct_shortwave_is_zero_behind_a_blocked_sun_and_diffuse_follows_the_sky_view()
    {
        // A sun straight overhead for every month-hour, with DNI 800, DHI 100 and a 60° elevation
        // throughout.
        var suns = Enumerable.Repeat(new SunVector(0, 0, 1), 288).ToArray();
        var dni = Enumerable.Repeat(800.0, 8760).ToArray();
        var dhi = Enumerable.Repeat(100.0, 8760).ToArray();
        var elev = Enumerable.Repeat(60.0, 8760).ToArray();
        RadProbe Probe() => new() { Normal = new Vec3(0, 0, 1), VFtoMaterial = new() { ["Sky"] = 0.4 } };
        var open = Probe();
        var blocked = Probe();

        MrtSolver.ComputeDirectShortwave(new[] { open }, suns, elev, dni, dhi, new NoOcclusion());
        MrtSolver.ComputeDirectShortwave(new[] { blocked }, suns, elev, dni, dhi, new AlwaysBlocked());

        // A vertical sun on an upward normal gives the full 800 direct, plus 0.4 sky view × 100
        // DHI = 40 diffuse, for 840.
        Assert.Equal(840f, open.TotalRad[100]);
        Assert.All(blocked.DirRad, v => Assert.Equal(0f, v));
        // Blocked, only the 40 of diffuse light from the sky view is left.
        Assert.Equal(40f, blocked.TotalRad[100]);
        Assert.True(open.SolarGain_dMRT[100] > blocked.SolarGain_dMRT[100]);
    }

    [Fact]
    public void Longwave_weights_sky_temperature_input_ambient_and_simulated_surfaces()
    {
        float[] Fill(float v) => Enumerable.Repeat(v, 8760).ToArray();
        var polys = new[]
        {
            new RadPolygon { Type = RadiationSurfaceType.Sky, SimulationType = SimulationType.Ignore },
            new RadPolygon { Type = RadiationSurfaceType.Building, SimulationType = SimulationType.TemperatureInput, TemperatureOverride = Fill(30) },
            new RadPolygon { Type = RadiationSurfaceType.Ground, SimulationType = SimulationType.Ambient },
            new RadPolygon { Type = RadiationSurfaceType.Building, SimulationType = SimulationType.Simulated, SurfaceTemperature = Fill(50) },
        };
        // The view factors line up with the four polygons: sky, temperature input, ambient and
        // simulated.
        var probe = new RadProbe { VFtoPolys = new[] { 0.2, 0.3, 0.4, 0.1 }, SolarGain_dMRT = Fill(2) };

        // The third argument is the sky temperature and the fourth the ambient temperature, which
        // the sky and Ambient polygons take.
        MrtSolver.ComputeLongWaveMrt(new[] { probe }, polys, Enumerable.Repeat(-5.0, 8760).ToArray(), Enumerable.Repeat(10.0, 8760).ToArray());
        MrtSolver.ComputeMrtTotal(new[] { probe });

        // 0.2·(−5) + 0.3·30 + 0.4·10 + 0.1·50 = 17
        Assert.Equal(17f, probe.LongWave_MRT[0], 3);
        // MRT adds the solar gain to the long-wave value: 17 + 2 = 19.
        Assert.Equal(19f, probe.Mrt[8759], 3);
    }

    [Fact]
    public void SurfaceTempBatch_plans_the_cheapest_solve_count()
    {
        // Two orientations with 5 and 1 distinct sky views: per-orientation bases cost 3 + 1.
        var tilts = new double[] { 90, 90, 90, 90, 90, 0 };
        var azimuths = new double[] { 180, 180, 180, 180, 180, 0 };
        var views = new[] { 0.1, 0.2, 0.3, 0.4, 0.5, 1.0 };
        Assert.Equal(4, SurfaceTempBatch.PlannedSolveCount(tilts, azimuths, views));
        // Without sky views, each orientation needs one solve, so two orientations give 2.
        Assert.Equal(2, SurfaceTempBatch.PlannedSolveCount(tilts, azimuths));
    }
}
