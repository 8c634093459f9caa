/*
 * Covers the SurfaceTemp material picker, the run and restore cycle with deconstruction, the
 * save-in-file menu item, and the dataset curator's CSV output. SurfaceTempScene builds the shared
 * scene: a material, a SurfaceTemp with two sensor points and the synthetic EPW, and a Deconstruct
 * wired to its Result; ReopenJobTests reuses it. Run controls the solve. After a run, clearing Run
 * restores the last result while inputs stay unchanged, and changing an input clears that result.
 */
using System.Windows.Forms;
using Rhino.Geometry;
using Xunit;
using static Radiance.Tests.Host;

namespace Radiance.Tests;

/// <summary>J13–J16: SurfaceTemp and its material and deconstruction, and the dataset curator.</summary>
public class SurfaceTempJobTests
{
    /// <summary>
    /// Point 0 lies at the origin facing up; point 1 sits at (0, -5, 3) facing -Y.
    /// </summary>
    internal static (Host Host, SurfaceTempParts Parts) SurfaceTempScene()
    {
        var host = new Host();
        var material = host.Place("SurfaceTemp Material");
        var surfaceTemp = host.Place("SurfaceTemp");
        Set(surfaceTemp, "Points", new Point3d(0, 0, 0), new Point3d(0, -5, 3));
        Set(surfaceTemp, "Vectors", new Vector3d(0, 0, 1), new Vector3d(0, -1, 0));
        Set(surfaceTemp, "EPW", TestData.Epw);
        Wire(material, "Material", surfaceTemp, "Material");
        var deconstruct = host.Place("Deconstruct SurfaceTemp");
        Wire(surfaceTemp, "Result", deconstruct, "Result");
        return (host, new SurfaceTempParts(material, surfaceTemp, deconstruct));
    }

    /// <summary>
    /// Breakdown is the Deconstruct SurfaceTemp component wired to the SurfaceTemp Result.
    /// </summary>
    internal sealed record SurfaceTempParts(Grasshopper.Kernel.GH_Component Material, Grasshopper.Kernel.GH_Component SurfaceTemp, Grasshopper.Kernel.GH_Component Breakdown);

    [Fact]
    public void J13_Material_hands_on_the_picked_assembly()
    {
        var host = new Host();
        var material = host.Place("SurfaceTemp Material");
        host.Solve();
        // With nothing picked, the material is concrete_ground.
        Assert.Equal("concrete_ground", Value<SurfaceTempAssembly>(material, "Material").Name);
        var list = (GUI.GH_DropdownParam)In(material, "MaterialList");
        // DisplayText maps a stored key to the label shown in the list.
        Assert.Equal("Brick Wall", list.DisplayText("brick_wall"));
        list.Select("brick_wall");
        host.Solve();
        Assert.Equal("brick_wall", Value<SurfaceTempAssembly>(material, "Material").Name);
    }

    [Fact]
    public void J14_J15_SurfaceTemp_runs_restores_unchanged_inputs_and_deconstructs()
    {
        var (host, c) = SurfaceTempScene();
        host.Solve();
        Assert.Equal("Ready", c.SurfaceTemp.Message);

        Set(c.SurfaceTemp, "Run", true);
        host.Solve();
        var result = Value<SurfaceTempResult>(c.SurfaceTemp, "Result");
        // One value per point for each hour of a non-leap year.
        Assert.Equal((2, 8760), (result.PointCount, result.HourCount));
        Assert.Equal("2 pts", c.SurfaceTemp.Message);
        var ground = result.AnnualByPoint[0];
        // A real annual swing on the ground point, neither flat nor runaway.
        Assert.InRange(ground.Max() - ground.Min(), 10, 80);

        var mean = Values<double>(c.Breakdown, "Mean");
        Assert.Equal(ground.Average(), mean[0], 6);
        Assert.Equal(result.AnnualByPoint[1].Max(), Values<double>(c.Breakdown, "Max")[1], 6);
        // HOY is one-based: 1 and 4000 select hour indexes 0 and 3999, so branch 1, item 1 below
        // must equal AnnualByPoint[1][3999].
        Set(c.Breakdown, "HOY", 1, 4000);
        host.Solve();
        var tree = Out(c.Breakdown, "SurfaceTemp").VolatileData;
        // One branch per point, one item per requested hour.
        Assert.Equal(2, tree.PathCount);
        Assert.Equal(result.AnnualByPoint[1][3999], ((Grasshopper.Kernel.Types.GH_Number)tree.Branches[1][1]).Value, 6);

        Set(c.SurfaceTemp, "Run", false);
        host.Solve();
        Assert.Equal("Restored · 2 pts", c.SurfaceTemp.Message);
        // Same, not just Equal: the restored output is the result object from the run, not
        // something computed again.
        Assert.Same(result, Value<SurfaceTempResult>(c.SurfaceTemp, "Result"));

        // Changing any input makes the stored result invalid, so the output is cleared until Run
        // is pressed again.
        Set(c.SurfaceTemp, "Indoor Temp", 25.0);
        host.Solve();
        Assert.Equal("Inputs changed — press Run", c.SurfaceTemp.Message);
        Assert.Equal(0, Out(c.SurfaceTemp, "Result").VolatileDataCount);

        // The menu is rebuilt on each call, so Checked reflects the state after the last click.
        ToolStripMenuItem SaveItem()
        {
            var menu = new ToolStripDropDown();
            c.SurfaceTemp.AppendMenuItems(menu);
            return menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Save results in file");
        }
        Assert.True(SaveItem().Checked);
        SaveItem().PerformClick();
        Assert.False(SaveItem().Checked);
    }

    [Fact]
    public void J16_Curator_writes_rows_per_sensor_hour_with_NaN_climate_without_an_EPW()
    {
        var host = new Host();
        var curator = host.Place("MRT Dataset Curator");
        // Three probes at x = 0, 1 and 2, each with a constant MRT of 20 + i and view factors
        // split evenly between sky and ground.
        var probes = Enumerable.Range(0, 3).Select(i => (object)new RadProbe
        {
            Point = new MetaFOAM.Vec3(i, 0, 1.1),
            Mrt = Enumerable.Range(0, 8760).Select(h => 20f + i).ToArray(),
            VFtoMaterial = new() { ["Sky"] = 0.5, ["Ground"] = 0.5 },
        }).ToArray();
        Set(curator, "Probes", probes);
        // A box spanning x from -1 to 3, y from 5 to 9 and height 0 to 6, so its y = 5 face is 5 m
        // from probe 0.
        Set(curator, "Buildings", Brep.CreateFromBox(new BoundingBox(new Point3d(-1, 5, 0), new Point3d(3, 9, 6))));
        string folder = Path.Combine(TestData.NewDir(), "set");
        Set(curator, "Folder", folder);
        Set(curator, "Run", true);
        host.Solve();
        // Waits until the curator publishes Files or reports an error, so the checks below see a
        // finished write.
        host.WaitUntil(() => Out(curator, "Files").VolatileDataCount > 0 || Errors(curator).Count > 0);

        Assert.Empty(Errors(curator));
        // 3 probes × 8760 hours = 26280 rows; with the header line the file has 26281 lines.
        Assert.Equal(3 * 8760, Value<int>(curator, "Rows"));
        Assert.Equal(MrtDatasetWriter.Columns, Values<string>(curator, "Columns"));
        string file = Value<string>(curator, "Files");
        // All rows fit in one part, named from the folder name "set".
        Assert.Equal("set_part0001.csv", Path.GetFileName(file));
        var lines = File.ReadLines(file).ToList();
        Assert.Equal(string.Join(",", MrtDatasetWriter.Columns), lines[0]);
        Assert.Equal(3 * 8760 + 1, lines.Count);
        var header = lines[0].Split(',');
        var row = lines[1].Split(',');
        string Col(string name) => row[Array.IndexOf(header, name)];
        // No EPW was given, so the climate columns are written as NaN.
        Assert.Equal("NaN", Col("dbt"));
        // The first row holds 20, the value of probe 0.
        Assert.Equal("20", Col("mrt"));
        Assert.Equal("-5", Col("sdf")); // 5 m to the building's south face
        Assert.Equal("0.5", Col("vf_sky"));
    }
}
