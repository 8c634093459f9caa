/*
 * Tests the MRT components joined on a Host canvas: sensors, surfaces, tree material, settings,
 * the full MRT run and the result deconstructor. Each test places components by name, sets inputs,
 * solves, and reads back outputs, messages, warnings and errors. MrtScene builds the shared scene
 * of a ground square, a cube and two sensors wired into an MRT component with Run set. RunToEnd
 * solves that scene and waits for a result or an error. EngineJobTests reuses both helpers for its
 * engine runs.
 */
using Grasshopper.Kernel;
using MetaFOAM;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;
using static Radiance.Tests.Host;

namespace Radiance.Tests;

/// <summary>J1–J5 and J9: the MRT components joined on a canvas.</summary>
public class MrtJobTests
{
    [Fact]
    public void J1_Sensors_from_mesh_faces_or_points_are_lifted_along_their_normals()
    {
        var host = new Host();
        var sensors = host.Place("MRT Sensors");
        var mesh = new Mesh();
        // Vertices 0 to 3 form a 2 × 2 floor at z = 0, and vertices 4 and 5 sit 2 m above the x =
        // 2 edge.
        mesh.Vertices.Add(0, 0, 0); mesh.Vertices.Add(2, 0, 0); mesh.Vertices.Add(2, 2, 0); mesh.Vertices.Add(0, 2, 0);
        mesh.Vertices.Add(2, 0, 2); mesh.Vertices.Add(2, 2, 2);
        mesh.Faces.AddFace(0, 1, 2, 3);
        mesh.Faces.AddFace(1, 2, 5, 4); // a wall facing +x
        Set(sensors, "Mesh", mesh);
        // Sensors are lifted 0.5 along each face's normal.
        Set(sensors, "Height", 0.5);
        host.Solve();

        var points = Values<Point3d>(sensors, "Points");
        // The floor face's centre (1, 1, 0) is lifted by 0.5 along +z.
        Assert.Equal(new Point3d(1, 1, 0.5), points[0]);
        // The wall's centre at x = 2 moves 0.5 along +x to 2.5.
        Assert.Equal(2.5, points[1].X, 6);
        Assert.Equal(2, Values<RadProbe>(sensors, "Sensors").Count);

        // Points are set while the mesh is still present; the remark below shows that the Points
        // are used.
        Set(sensors, "Points", new Point3d(5, 5, 0), new Point3d(6, 5, 0));
        host.Solve();
        Assert.Equal(new[] { new Point3d(5, 5, 0.5), new Point3d(6, 5, 0.5) }, Values<Point3d>(sensors, "Points"));
        Assert.Contains(Remarks(sensors), m => m.Contains("using Points"));

        // A zero normal is an error and leaves the Sensors output empty.
        Set(sensors, "Normal", new Vector3d(0, 0, 0));
        host.Solve();
        Assert.Contains("Normal must be a non-zero vector.", Errors(sensors));
        Assert.Empty(Out(sensors, "Sensors").VolatileData.AllData(false));
    }

    [Fact]
    public void J2_Surface_meshes_by_patch_size_clamps_the_type_and_maps_temperature_branches_to_polygons()
    {
        var host = new Host();
        var surface = host.Place("MRT Surface");
        // A 10 × 10 square with patch size 5 gives 2 × 2 = 4 patches of 25 m² each.
        Set(surface, "Geometry", Brep.CreateFromCornerPoints(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0), new Point3d(0, 10, 0), 0.01));
        Set(surface, "Patch Size", 5.0);
        // A value of 7 is outside 0 to 3 and clamps to 3, which must come out as Tree with a
        // warning.
        Set(surface, "Type", 7);
        host.Solve();

        var s = Value<MrtSurface>(surface, "Surface");
        Assert.Equal(4, s.Polys.Count);
        Assert.Equal(RadiationSurfaceType.Tree, s.Type);
        Assert.Contains("Type must be 0-3; clamping.", Warnings(surface));
        Assert.All(s.Polys, p => Assert.Equal(SimulationType.Simulated, p.SimulationType));
        Assert.Equal(25, s.Polys[0].Area, 6);

        // Patch size 2.5 gives 4 × 4 = 16 polygons, matching the 16 temperature branches set next.
        Set(surface, "Patch Size", 2.5);
        Set(surface, "Type", 1);
        // {polygon}(8760): polygon i sits at i °C.
        SetTree(surface, "Temperature", Enumerable.Range(0, 16).Select(i => Enumerable.Repeat((double)i, 8760)));
        host.Solve();
        s = Value<MrtSurface>(surface, "Surface");
        Assert.Equal(16, s.Polys.Count);
        Assert.All(s.Polys, p => Assert.Equal(SimulationType.TemperatureInput, p.SimulationType));
        // Polygon 7 holds its branch value 7 through the last hour, index 8759.
        Assert.Equal(7f, s.Polys[7].TemperatureOverride[8759]);

        // One branch for 16 polygons does not match, so the data is rejected with an error.
        SetTree(surface, "Temperature", new[] { new double[] { 1, 2, 3 } });
        host.Solve();
        Assert.Contains(Errors(surface), m => m.StartsWith("Temperature data does not match the 16 MRT mesh polygons."));
    }

    [Fact]
    public void J3_Tree_settings_clamp_the_reflectance()
    {
        var host = new Host();
        var tree = host.Place("Tree Settings");
        // A reflectivity of 1.4 must clamp to 1.0. Emissivity is not set here, so the expected
        // 0.95 comes from the component.
        Set(tree, "Reflectivity", 1.4);
        Set(tree, "Radiance Material", "void plastic leaf 0 0 5 .1 .2 .1 0 0");
        host.Solve();
        var m = Value<RadMaterial>(tree, "Material");
        Assert.Equal(1.0, m.Reflectance);
        Assert.Equal(0.95, m.Emissivity);
        Assert.StartsWith("void plastic leaf", m.RadianceMaterial);

        // Two surfaces sharing the material declare it once in the Radiance scene, and their polygons name it.
        var surfaces = new[] { 0, 20 }.Select(x =>
        {
            var surface = host.Place("MRT Surface");
            Set(surface, "Geometry", Brep.CreateFromCornerPoints(new Point3d(x, 0, 0), new Point3d(x + 5, 0, 0), new Point3d(x + 5, 5, 0), new Point3d(x, 5, 0), 0.01));
            // Both surfaces take the same material output, so the scene must share one
            // declaration.
            Wire(tree, "Material", surface, "Material");
            return surface;
        }).ToList();
        host.Solve();
        string dir = TestData.NewDir();
        // The scene writer must declare the material once and name it as the modifier of each
        // polygon, such as s1_0.
        RadIngest.WriteSceneFiles(surfaces.Select(s => Value<MrtSurface>(s, "Surface")).ToList(), dir);
        string scene = File.ReadAllText(Path.Combine(dir, "scene.rad"));
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(scene, "void plastic leaf"));
        Assert.Contains("leaf polygon s1_0", scene);
    }

    [Fact]
    public void J4_Settings_carry_the_inputs_and_say_what_they_run()
    {
        var host = new Host();
        var settings = host.Place("MRT Settings");
        host.Solve();
        var s = Value<MrtSettings>(settings, "Settings");
        Assert.True(s.ComputeReflectionsAndDiffuseRadiation && s.ComputeSurfaceTemperatureEnergyPlus);
        // Defaults: 5 sky subdivisions, Standard quality, automatic parallelism and a 60-minute
        // engine timeout.
        Assert.Equal((5, MrtQuality.Standard, RadianceParallelism.Auto, 60), (s.SkyDomeSubdivisions, s.RadianceQuality, s.RadianceParallelism, s.EngineTimeoutMinutes));
        // The message shows the quality and the patch count for 5 subdivisions, formatted with
        // thousands separators.
        Assert.Equal($"Standard · {SkyDomeLevels.PatchCount(5):N0} patches", settings.Message);

        ((GUI.GH_DropdownParam)In(settings, "Radiance Quality")).Select(MrtQualityPresets.Name(MrtQuality.Draft));
        ((GUI.GH_DropdownParam)In(settings, "Parallelize")).Select(RadianceParallelism.Name(2));
        Set(settings, "Radiance Reflections", false);
        // A timeout of 0 is raised to 1 minute, as the check below expects.
        Set(settings, "Engine Timeout", 0);
        host.Solve();
        s = Value<MrtSettings>(settings, "Settings");
        Assert.Equal((MrtQuality.Draft, 2, 1, false), (s.RadianceQuality, s.RadianceParallelism, s.EngineTimeoutMinutes, s.ComputeReflectionsAndDiffuseRadiation));
        // With reflections off, the message starts with raycast instead of the quality name.
        Assert.StartsWith("raycast · ", settings.Message);
        Assert.Contains(Remarks(settings), m => m.Contains("no effect while Radiance Reflections is off"));
    }

    /// <summary>A ground square, a 10 m cube, one sensor north of it (in its shadow) and one south.</summary>
    internal static (Host Host, GH_Component Mrt, string WorkDir) MrtScene()
    {
        var host = new Host();
        var ground = host.Place("MRT Surface");
        // A 30 × 30 ground square; with patch size 5 it is meshed into 6 × 6 patches.
        Set(ground, "Geometry", Brep.CreateFromCornerPoints(new Point3d(-15, -15, 0), new Point3d(15, -15, 0), new Point3d(15, 15, 0), new Point3d(-15, 15, 0), 0.01));
        Set(ground, "Type", 1);
        Set(ground, "Patch Size", 5.0);
        var building = host.Place("MRT Surface");
        // A 10 m cube spanning (−5, −5, 0) to (5, 5, 10).
        Set(building, "Geometry", Brep.CreateFromBox(new BoundingBox(new Point3d(-5, -5, 0), new Point3d(5, 5, 10))));
        Set(building, "Patch Size", 5.0);
        var sensors = host.Place("MRT Sensors");
        // Sensor 0 at y = 7 is 2 m north of the cube's y = 5 face, and sensor 1 at y = −10 is 5 m
        // south of its y = −5 face.
        Set(sensors, "Points", new Point3d(0, 7, 0), new Point3d(0, -10, 0));
        var mrt = host.Place("MRT");
        Wire(ground, "Surface", mrt, "Surfaces");
        // Both surfaces feed the same Surfaces input, ground first.
        Wire(building, "Surface", mrt, "Surfaces");
        Wire(sensors, "Sensors", mrt, "Sensors");
        string work = TestData.NewDir();
        Set(mrt, "EPW", TestData.Epw);
        Set(mrt, "Working Directory", work);
        // Run is already on before the first solve, so that solve starts the run.
        Set(mrt, "Run", true);
        return (host, mrt, work);
    }

    internal static void RunToEnd(Host host, GH_Component mrt)
    {
        host.Solve();
        // Stops at the first result or error, so callers must check Errors themselves.
        host.WaitUntil(() => Out(mrt, "Result").VolatileDataCount > 0 || Errors(mrt).Count > 0);
    }

    [Fact]
    public void J5_Pure_CSharp_run_solves_probes_shades_the_north_sensor_and_caches_the_result()
    {
        var (host, mrt, work) = MrtScene();
        RunToEnd(host, mrt);

        Assert.Empty(Errors(mrt));
        var result = Value<MrtResult>(mrt, "Result");
        Assert.Equal((2, 8760), (result.ProbeCount, result.HourCount));
        var probes = Values<RadProbe>(mrt, "Probes");
        // The north sensor must get under 70 % of the south sensor's annual direct radiation.
        Assert.True(probes[0].DirRad.Sum() < 0.7 * probes[1].DirRad.Sum(), "the building shades the north sensor");
        // Each result row is the probe's own Mrt series, checked here at hour index 4000.
        Assert.Equal(probes[0].Mrt[4000], result.AnnualByProbe[0][4000]);
        Assert.InRange(probes[1].VFtoMaterial["Sky"], 0.3, 0.6);
        // The Run toggle must be switched back off once the run finishes.
        Assert.False(((GUI.GH_ToggleParam)In(mrt, "Run")).Value);

        Assert.Equal(3072, Value<Mesh>(mrt, "Sky Dome").Faces.Count);
        var preview = new GH_PreviewArgs();
        mrt.DrawViewportMeshes(preview);
        Assert.InRange(preview.Display.ShadedMeshes.Count, 20, 24);
        Assert.All(preview.Display.ShadedMeshes, m => Assert.InRange(m.Material.Transparency, 0.72, 0.88));
        Assert.True(preview.Display.ShadedMeshes[0].Material.IsTwoSided);

        // With no project name given, the run picks one and reports it in double quotes;
        // Split('"')[1] takes the text between the first pair of quotes.
        string remark = Remarks(mrt).Single(m => m.StartsWith("No project name given"));
        string project = remark.Split('"')[1];
        // The chosen name must be four lowercase words joined by hyphens.
        Assert.Matches("^[a-z]+-[a-z]+-[a-z]+-[a-z]+$", project);
        string cache = Directory.GetFiles(Path.Combine(work, project, MrtProjectPaths.CacheDirName), "*.mrtcache").Single();
        using var reader = new BinaryReader(File.OpenRead(cache));
        // Exactly one .mrtcache file must exist, and it must open with the Int32 values 1 and 2.
        Assert.Equal((1, 2), (reader.ReadInt32(), reader.ReadInt32()));
    }

    [Fact]
    public void J9_Deconstruct_reduces_the_selected_hours_and_clamps_out_of_range_HOY()
    {
        var host = new Host();
        var deconstruct = host.Place("Deconstruct MRT");
        // Each value equals its hour index, so the mean over hours 0 to 8759 is 4379.5; the second
        // probe's series is the first plus one.
        var series = Enumerable.Range(0, 8760).Select(h => (float)h).ToArray();
        var result = new MrtResult(new[] { series, series.Select(v => v + 1).ToArray() }, new[] { new Vec3(1, 2, 3), new Vec3(4, 5, 6) });
        Set(deconstruct, "Result", result);
        host.Solve();
        Assert.Equal(new[] { 4379.5, 4380.5 }, Values<double>(deconstruct, "Mean"));
        Assert.Equal(new Point3d(4, 5, 6), Values<Point3d>(deconstruct, "Points")[1]);
        // Without HOY the MRT tree stays empty and only the summary outputs are filled.
        Assert.Equal(0, Out(deconstruct, "MRT").VolatileDataCount);
        Assert.Equal("2 probes · annual", deconstruct.Message);

        // HOY is 1-based, so 2 selects hour index 1, and 9000 clamps to 8760, which is index 8759.
        // For probe 0 this gives a mean of (1 + 8759) / 2 = 4380 and a max of 8759.
        Set(deconstruct, "HOY", 2, 9000);
        host.Solve();
        Assert.Equal(new[] { 4380.0, 4381.0 }, Values<double>(deconstruct, "Mean"));
        Assert.Equal(new[] { 8759.0, 8760.0 }, Values<double>(deconstruct, "Max"));
        var tree = Out(deconstruct, "MRT").VolatileData;
        Assert.Equal(new[] { "{0}", "{1}" }, tree.Paths.Select(p => p.ToString()));
        // Branch {0} starts with probe 0's value at hour index 1, which is 1.0.
        Assert.Equal(1.0, ((Grasshopper.Kernel.Types.GH_Number)tree.Branches[0][0]).Value);
        Assert.Contains("HOY must be 1-8760; clamping.", Errors(deconstruct));
    }
}
