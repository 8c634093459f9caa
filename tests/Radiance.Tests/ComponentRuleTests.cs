/*
 * Checks the input layouts accepted by the MRT Surface, UTCI and MRT Dataset Curator components.
 * MRT Surface temperatures are given as a constant, as one shared annual branch, as an hour-major
 * tree and as per-sample-point values. UTCI gets an hour-major MRT tree, first with an unreadable
 * wind input and then with a wind field. The curator writes CSV files for UTCI trees in both
 * orientations and for one that fits neither. Each case re-solves the same placed component after
 * changing its inputs.
 */
using Grasshopper.Kernel.Types;
using MetaFOAM;
using Rhino.Geometry;
using Xunit;
using static Radiance.Tests.Host;

namespace Radiance.Tests;

/// <summary>The input layouts the components accept, beyond the job paths.</summary>
public class ComponentRuleTests
{
    [Fact]
    public void MrtSurface_temperature_layouts_constant_shared_hour_major_and_sampled_points()
    {
        var host = new Host();
        var surface = host.Place("MRT Surface");
        Set(surface, "Geometry", Brep.CreateFromCornerPoints(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 5, 0), new Point3d(0, 5, 0), 0.01));
        // A 10 × 5 m rectangle with 5 m patches; the sampled case shows that this yields exactly
        // two polygons.
        Set(surface, "Patch Size", 5.0);
        // Solves and returns the current Surface polygons, so each case reads fresh results.
        List<RadPolygon> Polys() { host.Solve(); return Value<MrtSurface>(surface, "Surface").Polys; }

        Set(surface, "Temperature", 31.0);
        // A single number applies to every polygon at every hour, checked here at hour 100.
        Assert.All(Polys(), p => Assert.Equal(31f, p.TemperatureOverride[100]));

        SetTree(surface, "Temperature", new[] { Enumerable.Range(0, 8760).Select(h => (double)h) });
        var shared = Polys();
        // One branch of 8760 values is shared by reference across polygons, not copied for each
        // one.
        Assert.Same(shared[0].TemperatureOverride, shared[1].TemperatureOverride);
        Assert.Equal(42f, shared[1].TemperatureOverride[42]);

        // {hour}(polygon): hour h, polygon p at h + 1000·p.
        SetTree(surface, "Temperature", Enumerable.Range(0, 8760).Select(h => new[] { h + 0.0, h + 1000.0 }));
        var hourMajor = Polys();
        // Polygon 1 at hour 42 reads 42 + 1000 = 1042.
        Assert.Equal(1042f, hourMajor[1].TemperatureOverride[42]);

        // One value per sample point; each polygon takes its nearest sample.
        Set(surface, "Temperature Points", new Point3d(8, 2, 0), new Point3d(1, 2, 0), new Point3d(50, 50, 0));
        SetTree(surface, "Temperature", new[] { new[] { 10.0, 20.0, 99.0 } });
        var sampled = Polys();
        // Polygon 0 is nearest to (1,2) and takes 20; polygon 1 is nearest to (8,2) and takes 10;
        // the far point at (50,50) with 99 is never chosen.
        Assert.Equal(new[] { 20f, 10f }, sampled.Select(p => p.TemperatureOverride[0]));
    }

    [Fact]
    public void Utci_detects_hour_major_trees_and_falls_back_to_calm_wind()
    {
        var host = new Host();
        var utci = host.Place("UTCI (Simulation)");
        Set(utci, "Air Temperature", Enumerable.Repeat((object)20.0, 8760).ToArray());
        Set(utci, "Relative Humidity", Enumerable.Repeat((object)50.0, 8760).ToArray());
        Set(utci, "Run", true);
        // {hour}(probes): three probes at 10, 30 and 50 °C.
        SetTree(utci, "MRT", Enumerable.Range(0, 8760).Select(_ => new[] { 10.0, 30.0, 50.0 }));
        // A string is not a recognized wind input, so the component warns and falls back to calm
        // wind.
        Set(utci, "Wind Speed", "breeze");
        host.Solve();
        // 8760 branches of three values are detected as hour-major and converted, which is
        // reported as a remark.
        Assert.Contains("MRT input detected as {hour}(probes); converting it internally.", Remarks(utci));
        Assert.Contains(Warnings(utci), m => m.StartsWith("The Wind Speed (V) input was not recognized"));
        var calm = Out(utci, "UTCI").VolatileData;
        // The output stays hour-major: branch 7 is hour 7 and item 2 is the 50 °C probe, computed
        // at 0.5 m/s.
        Assert.Equal(Utci.CalcCorrectBounds(20, 50, 0.5, 50), ((GH_Number)calm.Branches[7][2]).Value, 3);

        // A wind field from the wind study: probe 1 sees 4 m/s at pedestrian height.
        var speeds = new[] { new float[8760], Enumerable.Repeat(4f, 8760).ToArray(), new float[10] };
        // Each probe gets its own series, and probe 0's is zero wind all year.
        Set(utci, "Wind Speed", new AnnualWindField(speeds));
        host.Solve();
        var windy = Out(utci, "UTCI").VolatileData;
        // 4 m/s scaled by ln(1000)/ln(180) is about 5.32 m/s.
        double lifted = 4 * Math.Log(1000.0) / Math.Log(180.0);
        Assert.Equal(Utci.CalcCorrectBounds(20, 50, lifted, 30), ((GH_Number)windy.Branches[7][1]).Value, 3);
        // Probe 2's series is too short for the year: it stays calm.
        Assert.Equal(((GH_Number)calm.Branches[7][2]).Value, ((GH_Number)windy.Branches[7][2]).Value, 6);
        // A valid wind field clears the earlier warning.
        Assert.Empty(Warnings(utci));
    }

    [Fact]
    public void Curator_reads_UTCI_in_either_orientation_and_refuses_other_shapes()
    {
        var host = new Host();
        var curator = host.Place("MRT Dataset Curator");
        Set(curator, "Probes", Enumerable.Range(0, 2).Select(i => (object)new RadProbe { Point = new Vec3(i, 0, 0), Mrt = new float[8760] }).ToArray());
        Set(curator, "EPW", TestData.Epw);
        // Writes into a new subfolder, runs, and waits until the Files output names a file in that
        // folder, because the file appears only after Solve returns. It then reads the header and
        // the first two data rows.
        string Utci0(string folder)
        {
            Set(curator, "Folder", Path.Combine(TestData.NewDir(), folder));
            Set(curator, "Run", true);
            host.Solve();
            host.WaitUntil(() => Out(curator, "Files").VolatileDataCount > 0 && Value<string>(curator, "Files").Contains(folder));
            var lines = File.ReadLines(Value<string>(curator, "Files")).Take(3).Select(l => l.Split(',')).ToList();
            // The dbt column of the first data row must be filled from the EPW.
            Assert.NotEqual("NaN", lines[1][Array.IndexOf(lines[0], "dbt")]);
            return lines[2][Array.IndexOf(lines[0], "utci")]; // hour 0, probe 1
        }

        SetTree(curator, "UTCI", Enumerable.Range(0, 8760).Select(h => new[] { h + 0.0, h + 0.5 }));
        // In the hour-major tree, hour 0 of probe 1 is 0.5.
        Assert.Equal("0.5", Utci0("hourmajor"));
        SetTree(curator, "UTCI", new[] { Enumerable.Repeat(1.0, 8760), Enumerable.Repeat(2.0, 8760) });
        // In the probe-major tree, probe 1's branch is all 2.
        Assert.Equal("2", Utci0("probemajor"));
        SetTree(curator, "UTCI", new[] { new[] { 1.0, 2.0, 3.0 } });
        // One branch of three values fits neither layout, so the utci column is written as NaN.
        Assert.Equal("NaN", Utci0("neither"));
    }
}
