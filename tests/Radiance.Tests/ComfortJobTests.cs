/*
 * Drives the UTCI, legend and sun-hours components through the test Host. Each test places a
 * component by name, sets inputs, solves, and then reads outputs, messages, remarks, warnings or
 * errors. The UTCI test feeds one two-probe MRT field first as an MrtResult and then as a
 * probe-major tree, checking output orientation, comfort counts and wind handling. The legend test
 * checks category names, colours and mesh face counts per metric. The sun-hours test compares an
 * open point with one under a roof, using sun angles from the weather file.
 */
using System.Drawing;
using Grasshopper.Kernel.Types;
using MetaFOAM;
using Rhino.Geometry;
using Xunit;
using static Radiance.Tests.Host;

namespace Radiance.Tests;

/// <summary>J10–J12: UTCI, the legend and sun hours on a canvas.</summary>
public class ComfortJobTests
{
    /// <summary>
    /// Constant weather for all 8760 hours, so any UTCI difference between probes comes from MRT
    /// and wind alone.
    /// </summary>
    private static readonly object[] Air = Enumerable.Repeat((object)20.0, 8760).ToArray();
    private static readonly object[] Humidity = Enumerable.Repeat((object)50.0, 8760).ToArray();

    [Fact]
    public void J10_Utci_reads_an_MRT_result_or_tree_and_counts_comfort_hours()
    {
        var host = new Host();
        var utci = host.Place("UTCI (Simulation)");
        // Probe 0 stays at 20 °C all year, while probe 1 jumps to 70 °C from hour 4380, so only
        // its first half can count as comfortable.
        var mild = Enumerable.Repeat(20f, 8760).ToArray();
        var hot = Enumerable.Range(0, 8760).Select(h => h < 4380 ? 20f : 70f).ToArray();
        Set(utci, "MRT", new MrtResult(new[] { mild, hot }, new[] { new Vec3(0, 0, 0), new Vec3(1, 0, 0) }));
        Set(utci, "Air Temperature", Air);
        Set(utci, "Relative Humidity", Humidity);
        host.Solve();
        Assert.Equal("Ready", utci.Message);
        // Without Run the component only reports Ready and leaves the UTCI output empty.
        Assert.Equal(0, Out(utci, "UTCI").VolatileDataCount);

        Set(utci, "Run", true);
        host.Solve();
        var tree = Out(utci, "UTCI").VolatileData;
        // An MrtResult comes out hour-major: 8760 branches, one per hour, each holding both
        // probes.
        Assert.Equal((8760, 2), (tree.PathCount, tree.Branches[0].Count));
        // Hour 5000 lies past 4380, so probe 1 sees 70 °C; with no wind connected, the expected
        // value uses 0.5 m/s.
        double expectedHot = Utci.CalcCorrectBounds(20, 50, 0.5, 70);
        Assert.Equal(expectedHot, ((GH_Number)tree.Branches[5000][1]).Value, 3);
        // Probe 0 is comfortable for all 8760 hours (100 %), and probe 1 only for its first 4380
        // (50 %).
        Assert.Equal(new[] { 8760, 4380 }, Values<int>(utci, "Comfort Hours"));
        Assert.Equal(new[] { 100.0, 50.0 }, Values<double>(utci, "Comfort %"));
        Assert.Contains(Remarks(utci), m => m.StartsWith("No wind field connected"));

        // The same field as a {probe}(hours) tree, with a wind of 2 m/s at every hour.
        SetTree(utci, "MRT", new[] { mild.Select(v => (double)v), hot.Select(v => (double)v) });
        Set(utci, "Wind Speed", 2.0);
        // With Transpose off, the probe-major input stays probe-major, giving 2 branches of 8760
        // hours.
        Set(utci, "Transpose", false);
        host.Solve();
        tree = Out(utci, "UTCI").VolatileData;
        Assert.Equal((2, 8760), (tree.PathCount, tree.Branches[0].Count));
        // The wind input is scaled by ln(1000)/ln(180), about 1.33, so 2 m/s enters UTCI as about
        // 2.66 m/s.
        double lifted = 2.0 * Math.Log(1000.0) / Math.Log(180.0);
        Assert.Equal(Utci.CalcCorrectBounds(20, 50, lifted, 70), ((GH_Number)tree.Branches[1][5000]).Value, 3);
        Assert.EndsWith("Probes × Hours", utci.Message);

        // One probe's year as a single branch of 8760 values is not a snapshot of 8760 probes.
        SetTree(utci, "MRT", new[] { hot.Select(v => (double)v) });
        // A single branch is read as one probe over the year, which gives one comfort count of
        // 4380.
        host.Solve();
        Assert.Equal(new[] { 4380 }, Values<int>(utci, "Comfort Hours"));
    }

    [Fact]
    public void J11_Legend_colours_categories_reads_PET_and_refuses_mixed_metrics()
    {
        var host = new Host();
        var legend = host.Place("UTCI/PET Legend");
        // -50, 20 and 50 land in the coldest, neutral and hottest UTCI categories; NaN gets its
        // own invalid category.
        Set(legend, "Values", -50.0, 20.0, 50.0, double.NaN);
        host.Solve();
        Assert.Equal(new[] { "extreme cold stress", "no thermal stress", "extreme heat stress", "invalid value" }, Values<string>(legend, "Categories"));
        var colors = Values<Color>(legend, "Colors");
        Assert.Equal(Color.FromArgb(49, 54, 149).ToArgb(), colors[0].ToArgb());
        Assert.Equal(Color.FromArgb(165, 0, 38).ToArgb(), colors[2].ToArgb());
        // The invalid value's colour is fully transparent.
        Assert.Equal(0, colors[3].A);
        // The UTCI legend mesh has 10 faces, while the PET scale below has 9.
        Assert.Equal(10, Value<Mesh>(legend, "Legend Mesh").Faces.Count);
        Assert.Equal("UTCI", Values<string>(legend, "Labels")[0]);
        // Even with no sensor points connected, the values are still classified, but the component
        // warns.
        Assert.Contains(Warnings(legend), m => m.Contains("Connect Sensor Points"));

        // On the PET scale both 18 and 23 fall in no thermal stress.
        Set(legend, "Metric", "PET (Temperate)");
        Set(legend, "Values", 3.0, 18.0, 23.0, 30.0);
        host.Solve();
        Assert.Equal(new[] { "extreme cold stress", "no thermal stress", "no thermal stress", "moderate heat stress" }, Values<string>(legend, "Categories"));
        Assert.Equal(9, Value<Mesh>(legend, "Legend Mesh").Faces.Count);

        // Two metric names at once is an error, and no colours are produced.
        Set(legend, "Metric", "UTCI", "PET (Humid)");
        host.Solve();
        Assert.Contains("Metric contains more than one metric type. Connect values from one Thermal Comfort metric.", Errors(legend));
        Assert.Equal(0, Out(legend, "Colors").VolatileDataCount);
    }

    [Fact]
    public void J12_Sun_hours_count_fewer_hours_under_a_roof()
    {
        var host = new Host();
        var weather = new Weather(TestData.Epw);
        var sun = host.Place("Sun Hours");
        var roof = new Mesh();
        // A 16 m square roof at 3 m height, centred over the origin.
        roof.Vertices.Add(-8, -8, 3); roof.Vertices.Add(8, -8, 3); roof.Vertices.Add(8, 8, 3); roof.Vertices.Add(-8, 8, 3);
        roof.Faces.AddFace(0, 1, 2, 3);
        Set(sun, "Context", roof);
        // The first point sits under the roof; the second lies 30 m along −Y, outside the roof's
        // ±8 m extent.
        Set(sun, "Points", new Point3d(0, 0, 0), new Point3d(0, -30, 0));
        Set(sun, "Sun Elevation", weather.SolarElevation.Cast<object>().ToArray());
        Set(sun, "Sun Azimuth", weather.SolarAzi.Cast<object>().ToArray());
        host.Solve();

        var hours = Values<double>(sun, "Sun Hours");
        // Hours with the sun above the horizon are the most any point can get; the open point gets
        // all of them and a fraction of 1.
        int daylight = weather.SolarElevation.Count(e => e > 0);
        Assert.Equal(daylight, hours[1]);
        // Low suns can pass under the roof edge, so the roofed point gets at least 1 hour but at
        // most 80 % of the daylight hours.
        Assert.InRange(hours[0], 1, daylight * 0.8);
        Assert.Equal(1.0, Values<double>(sun, "Fraction")[1]);

        // End Hour 0 breaks the rule that the end must come after the start, and produces an
        // error.
        Set(sun, "End Hour", 0);
        host.Solve();
        Assert.Contains("End Hour must be greater than Start Hour.", Errors(sun));
    }
}
