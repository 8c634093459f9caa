/*
 * Checks that components come back intact after a save and reopen, and that definitions saved in
 * older layouts load into the current components. The first tests build scenes with helpers from
 * other test classes, then solve, reopen and compare messages, outputs and input access. The later
 * tests write GH archives by hand: Open creates the Definition chunk and calls back into
 * WriteObject for each object, then a new Host loads the file. This lets the loader meet old input
 * orders, inputs and outputs that no longer exist, and wires recorded as output instance IDs.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using Xunit;
using static Radiance.Tests.Host;

namespace Radiance.Tests;

/// <summary>J19: saving a document and opening it again, also one saved by earlier component versions.</summary>
public class ReopenJobTests
{
    /// <summary>
    /// Tests call this after Reopen or Open to reach the components the reloaded document holds,
    /// instead of the references taken earlier; First throws when no component has the name.
    /// </summary>
    private static GH_Component Find(Host host, string name) => host.Doc.Objects.OfType<GH_Component>().First(c => c.Name == name);

    [Fact]
    public void J19_SurfaceTemp_restores_its_saved_year_without_Run_unless_saving_is_off()
    {
        var (host, c) = SurfaceTempJobTests.SurfaceTempScene();
        Set(c.SurfaceTemp, "Run", true);
        host.Solve();
        var solved = Value<SurfaceTempResult>(c.SurfaceTemp, "Result");
        // Run is switched off before reopening, so the result checked after the reopen comes from
        // what the file stored, not from a new solve.
        Set(c.SurfaceTemp, "Run", false);

        host.Reopen();
        host.Solve();
        var reopened = Find(host, "SurfaceTemp");
        // The scene has two points, hence "2 pts"; "Restored" shows that the result was read back
        // without Run.
        Assert.Equal("Restored · 2 pts", reopened.Message);
        // The file keeps the year at a tenth of a kelvin.
        Assert.All(solved.AnnualByPoint[1].Zip(Value<SurfaceTempResult>(reopened, "Result").AnnualByPoint[1]), t => Assert.Equal(t.First, t.Second, 0.051));
        // The downstream Deconstruct works on the restored result, so its Mean for point 0 must
        // match the mean of the original run within the stored precision.
        Assert.Equal(solved.AnnualByPoint[0].Average(), Values<double>(Find(host, "Deconstruct SurfaceTemp"), "Mean")[0], 0.05);

        var menu = new System.Windows.Forms.ToolStripDropDown();
        reopened.AppendMenuItems(menu);
        // The item starts checked, so clicking it turns saving off before the second reopen.
        menu.Items.OfType<System.Windows.Forms.ToolStripMenuItem>().Single(i => i.Text == "Save results in file").PerformClick();
        host.Reopen();
        host.Solve();
        // With saving off, the file holds no result: the component is only Ready and its Result
        // output stays empty.
        Assert.Equal("Ready", Find(host, "SurfaceTemp").Message);
        Assert.Equal(0, Out(Find(host, "SurfaceTemp"), "Result").VolatileDataCount);
    }

    [Fact]
    public void J19_MRT_keeps_its_generated_project_name()
    {
        // Run is cleared so solving produces the generated-name remark without running the
        // simulation.
        var (host, mrt, _) = MrtJobTests.MrtScene();
        Set(mrt, "Run", false);
        host.Solve();
        // Takes the text between the first pair of double quotes in the "No project name given"
        // remark.
        string Name(GH_Component c) => Remarks(c).Single(m => m.StartsWith("No project name given")).Split('"')[1];
        string generated = Name(mrt);
        // A different name is registered under the same document ID before the reopen, so the
        // equality below shows that the reopened MRT keeps the name saved in its file.
        GUI.SessionName.Adopt(host.Doc.DocumentID, "some-other-session-name");
        host.Reopen();
        host.Solve();
        Assert.Equal(generated, Name(Find(host, "MRT")));
    }

    /// <summary>
    /// A null Sources means an unwired input. Sources holds the output instance IDs the input is
    /// wired to, and Persistent is a single stored value, or null for none.
    /// </summary>
    private sealed record Input(string Name, GH_ParamAccess Access = GH_ParamAccess.item, Guid[] Sources = null, object Persistent = null);

    /// <summary>Writes one object the way the host stores it, with its inputs and outputs in the given order.</summary>
    private static void WriteObject(GH_Chunk doc, int index, GH_Component template, Input[] inputs, (string Name, Guid Id)[] outputs, Action<GH_IWriter> extra = null)
    {
        // The object chunk carries the template's ComponentGuid and Name, so the written object
        // loads as the same component type as the placed template.
        var obj = doc.CreateChunk("Object", index);
        obj.SetGuid("GUID", template.ComponentGuid);
        obj.SetString("Name", template.Name);
        var c = obj.CreateChunk("Container", 0);
        // Every written object and input gets a fresh instance ID, so no two objects in one file
        // share one.
        c.SetGuid("InstanceGuid", Guid.NewGuid());
        c.SetInt32("InputCount", inputs.Length);
        for (int i = 0; i < inputs.Length; i++)
        {
            var p = c.CreateChunk("param_input", i);
            p.SetString("Name", inputs[i].Name);
            p.SetGuid("InstanceGuid", Guid.NewGuid());
            p.SetInt32("Access", (int)inputs[i].Access);
            // SourceCount is written first, then Source0, Source1 and so on, one for each wired
            // output ID.
            var sources = inputs[i].Sources ?? Array.Empty<Guid>();
            p.SetInt32("SourceCount", sources.Length);
            for (int s = 0; s < sources.Length; s++) p.SetGuid("Source" + s, sources[s]);
            // A stored value is written as a count of 1 plus one "persistent" chunk. The field
            // depends on the value's type: a double goes under Number, a bool under Boolean, a
            // Point3d as its ToString text under Point, and anything else is cast to string under
            // Text.
            if (inputs[i].Persistent is { } value)
            {
                p.SetInt32("PersistentCount", 1);
                var d = p.CreateChunk("persistent", 0);
                if (value is double n) d.SetDouble("Number", n);
                else if (value is bool b) d.SetBoolean("Boolean", b);
                else if (value is Point3d pt) d.SetString("Point", pt.ToString());
                else d.SetString("Text", (string)value);
            }
        }
        // Output IDs come from the caller because other objects' Source entries must point at
        // them.
        c.SetInt32("OutputCount", outputs.Length);
        for (int i = 0; i < outputs.Length; i++)
        {
            var o = c.CreateChunk("param_output", i);
            o.SetString("Name", outputs[i].Name);
            o.SetGuid("InstanceGuid", outputs[i].Id);
        }
        // Lets a test add container fields, such as the layout version numbers.
        extra?.Invoke(c);
    }

    private static Host Open(Action<GH_Chunk> write, int objects)
    {
        var archive = new GH_Archive();
        // The Definition chunk gets a new DocumentID. ObjectCount must equal the number of objects
        // the callback writes, which are indexed from 0.
        var doc = (GH_Chunk)archive.Root.CreateChunk("Definition", 0);
        doc.SetGuid("DocumentID", Guid.NewGuid());
        doc.SetInt32("ObjectCount", objects);
        write(doc);
        // The archive is written as a .ghx file in a fresh folder, and a new Host then opens it
        // from disk.
        string path = Path.Combine(TestData.NewDir(), "old.ghx");
        archive.WriteToFile(path);
        var host = new Host();
        host.Open(path);
        return host;
    }

    [Fact]
    public void J19_MRT_and_MRT_Settings_from_older_layouts_reseat_wires_by_name_and_report_what_was_dropped()
    {
        // The probe host only supplies templates: their type GUIDs and names go into the file, and
        // the probe components themselves are never written.
        var probe = new Host();
        var settingsTemplate = probe.Place("MRT Settings");
        var mrtTemplate = probe.Place("MRT");
        var deconstructTemplate = probe.Place("Deconstruct MRT");
        var sensorsTemplate = probe.Place("MRT Sensors");
        // These output IDs are shared between the WriteObject calls so that inputs of one object
        // can be wired to outputs of another.
        Guid settingsOut = Guid.NewGuid(), sensorsOut = Guid.NewGuid(), sensorsPoints = Guid.NewGuid(), oldPoints = Guid.NewGuid(), oldResult = Guid.NewGuid();

        var host = Open(doc =>
        {
            // MRT Settings v1: Wind Scaling first, wired; Engine Timeout set to 15.
            WriteObject(doc, 0, settingsTemplate, new[]
            {
                new Input("Wind Scaling", Sources: new[] { sensorsPoints }), new Input("Small Face Cutoff", Persistent: 0.1),
                new Input("Radiance Reflections", Persistent: false), new Input("EnergyPlus Surfaces", Persistent: false),
                new Input("Engine Timeout", Persistent: 15.0), new Input("Sky Dome Subdivisions", Persistent: SkyDomeLevels.Name(3)),
            }, new[] { ("Settings", settingsOut) });
            // The Sensors object's Points output also feeds the old Wind Scaling and Hours of Year
            // inputs, so those wires point at a real output in the file.
            WriteObject(doc, 1, sensorsTemplate, new[] { new Input("Mesh"), new Input("Points", GH_ParamAccess.list, Persistent: new Point3d(0, 0, 0)), new Input("Normal"), new Input("Height") },
                new[] { ("Sensors", sensorsOut), ("Points", sensorsPoints) });
            // MRT v1: no layout versions, the old input order and five outputs.
            WriteObject(doc, 2, mrtTemplate, new[]
            {
                new Input("Surfaces", GH_ParamAccess.list, new[] { sensorsOut }), new Input("Sensors", GH_ParamAccess.list, new[] { sensorsOut }),
                new Input("EPW", Persistent: "weather.epw"), new Input("Settings", Sources: new[] { settingsOut }),
                new Input("Working Directory", Persistent: "/tmp/wd"), new Input("Run", Persistent: false), new Input("Engine", Persistent: "Docker"),
                new Input("Hours of Year", GH_ParamAccess.list, new[] { sensorsPoints }), new Input("Project", Persistent: "study"),
            }, new[] { ("Points", oldPoints), ("MRT", Guid.NewGuid()), ("Sky Dome", Guid.NewGuid()), ("Probes", Guid.NewGuid()), ("Result", oldResult) });
            // HOY is wired to the old MRT Points output; the assertions below check that this wire
            // is not brought back.
            WriteObject(doc, 3, deconstructTemplate, new[] { new Input("Result", Sources: new[] { oldResult }), new Input("HOY", GH_ParamAccess.list, new[] { oldPoints }) },
                new[] { ("Points", Guid.NewGuid()), ("Mean", Guid.NewGuid()), ("Min", Guid.NewGuid()), ("Max", Guid.NewGuid()), ("MRT", Guid.NewGuid()) });
        }, 4);

        var settings = Find(host, "MRT Settings");
        var mrt = Find(host, "MRT");
        // Six inputs were saved. After loading there are seven, because Wind Scaling is gone and
        // the current layout has inputs the old file lacked.
        Assert.Equal(7, settings.Params.Input.Count);
        // Wires are matched by name, not position, so the Wind Scaling wire from the old first
        // slot must not land on Small Face Cutoff.
        Assert.Empty(In(settings, "Small Face Cutoff").Sources);
        // Nine inputs were saved and eight remain, yet Settings and Sensors below still find their
        // own sources.
        Assert.Equal(8, mrt.Params.Input.Count);
        Assert.Same(Out(settings, "Settings"), In(mrt, "Settings").Sources.Single());
        Assert.Same(Out(Find(host, "MRT Sensors"), "Sensors"), In(mrt, "Sensors").Sources.Single());
        Assert.Equal(GH_ParamAccess.list, In(mrt, "Sensors").Access);
        Assert.Equal(GH_ParamAccess.item, In(mrt, "Working Directory").Access);
        // The stored text "Docker" becomes the dropdown's selected item.
        Assert.Equal("Docker", ((GUI.GH_DropdownParam)In(mrt, "Engine")).SelectedItem);
        var deconstruct = Find(host, "Deconstruct MRT");
        Assert.Same(Out(mrt, "Result"), In(deconstruct, "Result").Sources.Single());
        Assert.Empty(In(deconstruct, "HOY").Sources);

        host.Solve();
        var s = Value<MrtSettings>(settings, "Settings");
        // Engine Timeout 15 and sky dome level 3 are read back from the saved values, and Standard
        // quality is reported although the old file stored no quality input.
        Assert.Equal((15, 3, MrtQuality.Standard, false), (s.EngineTimeoutMinutes, s.SkyDomeSubdivisions, s.RadianceQuality, s.ComputeReflectionsAndDiffuseRadiation));
        Assert.Single(Remarks(settings), m => m.StartsWith("The Wind Scaling input was removed"));
        Assert.Single(Remarks(mrt), m => m.StartsWith("2 output(s) were removed from this component"));
        Assert.Contains("No valid surfaces.", Errors(mrt));

        // Expiring the settings solves again; the migration remarks appear only on the first solve
        // after loading and are gone afterwards.
        settings.ExpireSolution(true);
        Assert.DoesNotContain(Remarks(settings), m => m.StartsWith("The Wind Scaling input was removed"));
        Assert.DoesNotContain(Remarks(mrt), m => m.Contains("output(s) were removed"));
    }

    [Fact]
    public void J19_MRT_layout_version_2_moves_Run_to_the_end()
    {
        var probe = new Host();
        var mrtTemplate = probe.Place("MRT");
        // Both layout version fields are 2, marking this order: Working Directory first, Run last,
        // and four outputs.
        var host = Open(doc => WriteObject(doc, 0, mrtTemplate, new[]
        {
            new Input("Working Directory"), new Input("Project", Persistent: "v2"), new Input("Surfaces", GH_ParamAccess.list),
            new Input("Sensors", GH_ParamAccess.list), new Input("EPW"), new Input("Settings"), new Input("Engine"),
            new Input("Hours of Year", GH_ParamAccess.list), new Input("Run", Persistent: true),
        }, new[] { ("Points", Guid.NewGuid()), ("Sky Dome", Guid.NewGuid()), ("Probes", Guid.NewGuid()), ("Result", Guid.NewGuid()) },
            c => { c.SetInt32("MrtInputLayoutVersion", 2); c.SetInt32("MrtOutputLayoutVersion", 2); }), 1);

        var mrt = Find(host, "MRT");
        // The saved true value of Run is restored into the toggle.
        Assert.True(((GUI.GH_ToggleParam)In(mrt, "Run")).Value);
        Assert.Equal("v2", In(mrt, "Project").PersistentData.AllData(true).Single().ScriptVariable());
        Assert.Equal(GH_ParamAccess.list, In(mrt, "Surfaces").Access);
    }

    [Fact]
    public void J19_Saved_access_is_restamped_on_temperature_wind_and_metric_inputs()
    {
        var host = new Host();
        var surface = host.Place("MRT Surface");
        var utci = host.Place("UTCI (Simulation)");
        var legend = host.Place("UTCI/PET Legend");
        // Each input's access is set to a different value before saving; after the reopen each one
        // is expected back at tree, tree and list.
        In(surface, "Temperature").Access = GH_ParamAccess.item;
        In(utci, "Wind Speed").Access = GH_ParamAccess.list;
        In(legend, "Metric").Access = GH_ParamAccess.item;
        host.Reopen();
        Assert.Equal(GH_ParamAccess.tree, In(Find(host, "MRT Surface"), "Temperature").Access);
        Assert.Equal(GH_ParamAccess.tree, In(Find(host, "UTCI (Simulation)"), "Wind Speed").Access);
        Assert.Equal(GH_ParamAccess.list, In(Find(host, "UTCI/PET Legend"), "Metric").Access);
    }
}
