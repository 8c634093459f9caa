/*
 * Unit-tests the file readers and planners behind the Radiance and EnergyPlus runs, without
 * placing components. Covered are the .ill reader, the sensor chunk planner, splitter and merger,
 * and the mapping of irradiance rows onto probes with their solar MRT gain. Also covered are the
 * ESO reader with its surface mapper and the shell step list for chunked runs. ShadowBvh occlusion
 * is checked against a brute-force triangle test, and the sun-hours solver against merged and
 * back-facing suns.
 */
using MetaFOAM;
using Xunit;

namespace Radiance.Tests;

/// <summary>The Radiance and EnergyPlus result readers and the chunked-run helpers.</summary>
public class CoreReadersTests
{
    [Fact]
    public void DdsIllReader_skips_the_header_keeps_blank_rows_and_pads_to_NCOLS()
    {
        string path = Path.Combine(TestData.NewDir(), "a.ill");
        // Header lines run up to the first blank line; after that, the blank line between "1 2 3"
        // and "4 5" counts as data.
        File.WriteAllText(path, "#?RADIANCE\nNCOLS=3\nFORMAT=ascii\n\n1 2 3\n\n4 5\n");

        float[][] rows = DdsIllReader.Read(path);

        Assert.Equal(3, rows.Length);
        Assert.Equal(new float[] { 1, 2, 3 }, rows[0]);
        // The blank data row is kept as an empty row, not dropped, so later rows keep their
        // positions.
        Assert.Empty(rows[1]);
        // The short row is padded with zeros up to NCOLS = 3.
        Assert.Equal(new float[] { 4, 5, 0 }, rows[2]);
        // A missing file gives no rows.
        Assert.Empty(DdsIllReader.Read(path + ".missing"));
    }

    [Fact]
    public void SensorChunks_plan_split_and_concatenate()
    {
        Assert.Equal(5, RadianceSensorChunks.Plan(2600, 8));
        Assert.Equal(1, RadianceSensorChunks.Plan(999, 8));
        // 10 sensors in 3 chunks is 3 each with remainder 1, and the first chunk takes the extra
        // sensor.
        Assert.Equal(new[] { (0, 4), (4, 3), (7, 3) }, RadianceSensorChunks.Ranges(10, 3));

        string caseDir = TestData.NewDir();
        string pts = Path.Combine(caseDir, "Rad", "sensors.pts");
        Directory.CreateDirectory(Path.GetDirectoryName(pts)!);
        // The blank line is not a sensor, so only three sensors get split.
        File.WriteAllLines(pts, new[] { "0 0 0 0 0 1", "", "1 0 0 0 0 1", "2 0 0 0 0 1" });
        var ranges = RadianceSensorChunks.Split(caseDir, pts, 2);
        // Three sensors in two chunks give (0,2) and (2,1); chunk N is written to
        // Rad/sensors_N.pts.
        Assert.Equal(new[] { (0, 2), (2, 1) }, ranges);
        Assert.Equal(new[] { "2 0 0 0 0 1" }, File.ReadAllLines(Path.Combine(caseDir, "Rad", "sensors_1.pts")));

        var merged = RadianceSensorChunks.Concatenate(new[]
        {
            new[] { new float[] { 1, 2 }, new float[] { 3, 4 } },
            new[] { new float[] { 5 }, new float[] { 6 } },
        });
        // Rows are hours and chunks are joined column-wise, so hour 1 is [3,4] from the first
        // chunk followed by [6].
        Assert.Equal(new float[] { 3, 4, 6 }, merged[1]);

        var short1 = new[] { new[] { new float[] { 1 } }, new[] { new float[] { 1 }, new float[] { 2 } } };
        // A chunk with 1 hour row cannot be joined with one that has 2.
        Assert.Contains("disagree on hour count", Assert.Throws<InvalidOperationException>(() => RadianceSensorChunks.Concatenate(short1)).Message);
        var empty = new[] { new[] { new float[] { 1 } }, Array.Empty<float[]>() };
        // A chunk with no rows is an error, not an empty contribution.
        Assert.Contains("produced no rows", Assert.Throws<InvalidOperationException>(() => RadianceSensorChunks.Concatenate(empty)).Message);
    }

    [Fact]
    public void DdsResultMapper_rejects_fewer_columns_than_probes_and_maps_otherwise()
    {
        var probes = new[] { new RadProbe(), new RadProbe(), new RadProbe() };
        var narrow = new[] { new float[] { 1, 2 } };
        // Two columns cannot cover three probes.
        var ex = Assert.Throws<InvalidOperationException>(() => DdsResultMapper.Map(probes, narrow, narrow, new double[] { 30 }));
        Assert.Contains("2 sensor columns but 3 probes", ex.Message);

        var total = new[] { new float[] { 100, 200, 300 }, new float[] { 0, 0, 0 } };
        var dir = new[] { new float[] { 50, 0, 300 }, new float[] { 0, 0, 0 } };
        // Rows are hours and columns are probes; the last array holds one value per hour, 30 and
        // then -5.
        DdsResultMapper.Map(probes, total, dir, new double[] { 30, -5 });
        Assert.Equal(300f, probes[2].TotalRad[0]);
        Assert.Equal(50f, probes[0].DirRad[0]);
        // SolarCal: half the effective body area sees 200 W/m² diffuse, 0.7/0.95 absorbed, h_r 6.012.
        Assert.Equal(0.5 * 200 * 0.7 / 0.95 / 6.012, probes[1].SolarGain_dMRT[0], 3);
        // Probe 2's 300 W/m² is all direct, so its gain is only bounded: between 1 and 1.5 times
        // probe 1's diffuse-only gain.
        Assert.InRange(probes[2].SolarGain_dMRT[0], 1f, probes[1].SolarGain_dMRT[0] * 1.5f);
        // Hour 1 has zero irradiance and -5 in the last array, which gives zero gain.
        Assert.Equal(0f, probes[0].SolarGain_dMRT[1]);
    }

    [Fact]
    public void EsoReader_reads_hourly_series_and_the_mapper_fills_only_simulated_polygons()
    {
        string eso = Path.Combine(TestData.NewDir(), "out.eso");
        File.WriteAllText(eso, string.Join("\n",
            "Program Version,EnergyPlus, Version 26.1.0",
            "1,5,Environment Title[],Latitude[deg],Longitude[deg],Time Zone[],Elevation[m]",
            "2,8,Day of Simulation[],Month[],Day of Month[],DST Indicator[1=yes 0=no],Hour[],StartMinute[],EndMinute[],DayType",
            "3,5,Cumulative Day of Simulation[],Month[],Day of Month[],DST Indicator[1=yes 0=no],DayType  ! When Daily Report Variables Requested",
            "7,1,S_0,Surface Outside Face Temperature [C] !Hourly",
            "8,1,G_1,Surface Outside Face Temperature [C] !Hourly",
            "9,1,S_0,Surface Inside Face Temperature [C] !Daily",
            "End of Data Dictionary",
            "1,RUN PERIOD 1,  40.00,-105.00,  -7.00, 1600.00",
            "2,1, 1, 1, 0, 1, 0.00,60.00,Monday",
            "7,12.5", "8,3.25", "9,99",
            "2,1, 1, 1, 0, 2, 0.00,60.00,Monday",
            "7,13.5", "8,4.25",
            "End of Data",
            "Number of Records Written=   7"));

        var results = EsoReader.LoadEsoFile(eso);

        // Only variables 7 and 8 are hourly; variable 9 is daily, so its 99 is not returned.
        Assert.Equal(2, results.Count);
        Assert.Equal("S_0", results[0].Zone);
        Assert.Equal(EsoResultMapper.SurfaceTempTag, results[0].Tag);
        // Each timestamp line starting with 2 opens an hour, which gives S_0 12.5 and then 13.5.
        Assert.Equal(new[] { 12.5, 13.5 }, results[0].Values);

        var sim = new RadPolygon { SimulationType = SimulationType.Simulated, SurfaceName = "s_0" };
        var ambient = new RadPolygon { SimulationType = SimulationType.Ambient, SurfaceName = "G_1" };
        // "s_0" matches "S_0" even though the case differs; the Ambient polygon is skipped
        // although G_1 has data, so one polygon is filled.
        Assert.Equal(1, EsoResultMapper.Map(new[] { sim, ambient }, results));
        Assert.Equal(new[] { 12.5f, 13.5f }, sim.SurfaceTemperature);
        // A skipped polygon keeps a null surface temperature.
        Assert.Null(ambient.SurfaceTemperature);
    }

    [Fact]
    public void DdsSteps_chunked_script_sizes_each_chunk_and_waits_for_the_sky_once()
    {
        // Two chunks with 3 and 2 sensors, which the checks below find in the script text.
        var steps = RadianceDdsSteps.Build("w.epw", "w", 5, 2, "Rad/output/reinsrc.cal", "/lib/reinhart.cal",
            chunkCount: 2, sensorCounts: new[] { 3, 2 });

        Assert.Contains(steps, s => s.StartsWith("epw2wea \"w.epw\""));
        // Chunk 0's rfluxmtx uses -y 3, its own sensor count, and reads sensors_0.pts.
        Assert.Contains(steps, s => s.StartsWith("rfluxmtx -I+ -y 3 ") && s.Contains("< \"Rad/sensors_0.pts\""));
        Assert.Contains(steps, s => s.StartsWith("rcontrib ") && s.Contains("-y 2 ") && s.Contains("-f \"/lib/reinhart.cal\""));
        Assert.Contains(steps, s => s.StartsWith("cnt 2305 | rcalc -e MF:4 -f \"Rad/output/reinsrc.cal\""));
        // The sky matrix job is waited on once, even with two chunks.
        Assert.Single(steps, s => s == "wait $EDDY3D_SKY_PID");
        // Each chunk writes its own annual_total_N.ill.
        Assert.Contains(steps, s => s.StartsWith("rmtxop ") && s.EndsWith("> \"Rad/output/annual_total_1.ill\""));
        Assert.Equal("echo \"EDDY3D_PROGRESS 100\"", steps[^1]);

        var reuse = RadianceDdsSteps.Build("w.epw", "w", 5, 2, "a.cal", "b.cal", convertEpw: false, reuseSkyMatrices: true);
        // Reusing sky matrices and skipping EPW conversion drops the sky generation and its wait
        // altogether.
        Assert.DoesNotContain(reuse, s => s.Contains("gendaymtx") || s.Contains("epw2wea") || s.Contains("SKY_PID"));
        // An unchunked build writes a single output file without an index suffix.
        Assert.Contains(reuse, s => s.EndsWith("> \"Rad/output/annual_total.ill\""));
    }

    [Fact]
    public void ShadowBvh_agrees_with_a_brute_force_test_of_every_triangle()
    {
        var rnd = new Random(7);
        var tris = new List<double>();
        // 400 triangles, each inside a 3 m box at a random spot in a 50 × 50 × 20 region; seed 7
        // keeps the test repeatable.
        for (int i = 0; i < 400; i++)
        {
            double cx = rnd.NextDouble() * 50, cy = rnd.NextDouble() * 50, cz = rnd.NextDouble() * 20;
            for (int v = 0; v < 3; v++)
            {
                tris.Add(cx + rnd.NextDouble() * 3); tris.Add(cy + rnd.NextDouble() * 3); tris.Add(cz + rnd.NextDouble() * 3);
            }
        }
        var bvh = new ShadowBvh(tris);

        int hits = 0;
        // 2000 random rays starting in and around that region, each compared with the brute-force
        // answer.
        for (int r = 0; r < 2000; r++)
        {
            var o = new Vec3(rnd.NextDouble() * 60 - 5, rnd.NextDouble() * 60 - 5, rnd.NextDouble() * 25 - 2);
            var d = new Vec3(rnd.NextDouble() * 2 - 1, rnd.NextDouble() * 2 - 1, rnd.NextDouble() * 2 - 1).Unitized();
            bool expected = BruteForce(tris, o, d);
            Assert.Equal(expected, bvh.IsOccluded(o, d));
            if (expected) hits++;
        }
        // The hit count must be far from both 0 and 2000, so blocked and open rays are both
        // exercised.
        Assert.InRange(hits, 100, 1900);

        var roof = new ShadowBvh(new double[] { 0, 0, 10, 10, 0, 10, 0, 10, 10 });
        // A ray pointing up from below the triangle at z = 10 is blocked; the same ray from above
        // is not, because only hits ahead of the origin count.
        Assert.True(roof.IsOccluded(new Vec3(2, 2, 0), new Vec3(0, 0, 1)));
        Assert.False(roof.IsOccluded(new Vec3(2, 2, 11), new Vec3(0, 0, 1)));
        // An empty BVH never occludes.
        Assert.False(new ShadowBvh(Array.Empty<double>()).IsOccluded(new Vec3(0, 0, 0), new Vec3(0, 0, 1)));
    }

    /// <summary>
    /// Möller–Trumbore ray-triangle test over a flat list of 9 doubles per triangle; it returns at
    /// the first hit, since occlusion needs no nearest hit.
    /// </summary>
    private static bool BruteForce(List<double> t, Vec3 o, Vec3 d)
    {
        // The origin is nudged 0.0001 along the ray so that a surface the point lies on does not
        // block itself.
        double ox = o.X + d.X * 0.0001, oy = o.Y + d.Y * 0.0001, oz = o.Z + d.Z * 0.0001;
        for (int i = 0; i < t.Count; i += 9)
        {
            double e1x = t[i + 3] - t[i], e1y = t[i + 4] - t[i + 1], e1z = t[i + 5] - t[i + 2];
            double e2x = t[i + 6] - t[i], e2y = t[i + 7] - t[i + 1], e2z = t[i + 8] - t[i + 2];
            double px = d.Y * e2z - d.Z * e2y, py = d.Z * e2x - d.X * e2z, pz = d.X * e2y - d.Y * e2x;
            double det = e1x * px + e1y * py + e1z * pz;
            // A near-zero determinant means the ray runs parallel to the triangle's plane.
            if (Math.Abs(det) < 1e-12) continue;
            double tx = ox - t[i], ty = oy - t[i + 1], tz = oz - t[i + 2];
            double u = (tx * px + ty * py + tz * pz) / det;
            // u and v are barycentric coordinates; u outside [0,1], a negative v or u + v above 1
            // means a miss.
            if (u < 0 || u > 1) continue;
            double qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
            double v = (d.X * qx + d.Y * qy + d.Z * qz) / det;
            if (v < 0 || u + v > 1) continue;
            // The distance along the ray must be positive, so triangles behind the origin do not
            // count.
            if ((e2x * qx + e2y * qy + e2z * qz) / det > 0) return true;
        }
        return false;
    }

    [Fact]
    public void SunHours_merges_equal_suns_and_skips_back_facing_ones()
    {
        // One triangle at z = 5 that spans x from -0.5 to 0.5 along y = 0, directly over the
        // origin.
        var bvh = new ShadowBvh(new double[] { -1, -1, 5, 1, -1, 5, 0, 1, 5 });
        // Two identical zenith suns, one sun tilted toward +X, and a zero vector standing for
        // night.
        var suns = new List<SunVector> { new(0, 0, 1), new(0, 0, 1), new(0.6, 0, 0.8), new(0, 0, 0) };
        var points = new[] { new Vec3(0, 0, 0), new Vec3(20, 0, 0), new Vec3(20, 0, 0) };
        var normals = new[] { new Vec3(0, 0, 1), new Vec3(0, 0, 1), new Vec3(-1, 0, 0) };

        var result = SunHoursSolver.Solve(bvh, points, suns, normals);

        // The two merged zenith hours are both daylight; only the zero vector is night.
        Assert.Equal(3, result.DaylightHours);
        Assert.Equal(1, result.NightHours);
        // Point 0's tilted sun reaches z = 5 at x = 3.75, past the triangle's edge at 0.5, which
        // gives its one sunlit hour.
        Assert.Equal(1, result.SunlitHours[0]); // the roof blocks the two merged zenith hours
        Assert.Equal(3, result.SunlitHours[1]);
        Assert.Equal(0, result.SunlitHours[2]); // both suns are behind a west-facing wall
        // Equal suns are traced once per point and back-facing suns not at all: points 0 and 1
        // trace the zenith and tilted suns (2 rays each), and point 2 traces none, for a total of
        // 4.
        Assert.Equal(4, result.RaysTraced);
    }
}
