/*
 * Tests the external-process layer and the epJSON model on their own. Bash wraps a shell script
 * for the real ProcessCommandExecutor, and the tests check its exit code, captured streams,
 * timeout and cancellation. FakeExecutor records the last start info and returns a chosen exit
 * code, so EnergyPlusEngine's checks can be walked in order without running EnergyPlus. The last
 * test builds a model from seven polygons and two shaders and inspects the written JSON.
 * EnergyPlusDir is static, so the class joins the non-parallel Engines collection and restores
 * that setting in a finally block.
 */
using System.Diagnostics;
using MetaFOAM;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Radiance.Tests;

/// <summary>Tests that set the engines' install folders (static settings) run one at a time.</summary>
[CollectionDefinition("Engines", DisableParallelization = true)]
public class EnginesCollection { }

/// <summary>The process runner, the EnergyPlus runner and the epJSON model.</summary>
[Collection("Engines")]
public class EngineTests
{
    /// <summary>
    /// Passes the whole script as one argument after -c, so no quoting is needed; these tests need
    /// /bin/bash to exist.
    /// </summary>
    private static ProcessStartInfo Bash(string script)
    {
        var psi = new ProcessStartInfo("/bin/bash");
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(script);
        return psi;
    }

    [Fact]
    public void Executor_returns_the_exit_code_and_streams_both_outputs()
    {
        var lines = new List<string>();
        // Uses a 1-minute timeout. The list is locked because the same callback receives lines
        // from both stdout and stderr.
        var result = new ProcessCommandExecutor().Execute(Bash("echo one; echo two >&2; exit 3"), 1, default, l => { lock (lines) lines.Add(l); });

        Assert.Equal(3, result.ExitCode);
        Assert.Equal("one", result.StdOut.Trim());
        Assert.Equal("two", result.StdErr.Trim());
        // The lines are sorted before comparing because their arrival order across the two streams
        // is not fixed.
        Assert.Equal(new[] { "one", "two" }, lines.OrderBy(l => l));
    }

    [Fact]
    public void Executor_stops_a_run_past_its_timeout_or_on_cancel()
    {
        var clock = Stopwatch.StartNew();
        // With a 0-minute timeout the 30 s sleep overruns at once, and the message must name the
        // minute limit.
        var timeout = Assert.Throws<TimeoutException>(() => new ProcessCommandExecutor().Execute(Bash("sleep 30"), 0));
        Assert.Contains("0 minute", timeout.Message);

        // The token fires after 300 ms, well inside the 5-minute timeout, so cancellation rather
        // than the timeout ends this run.
        using var cts = new CancellationTokenSource(300);
        Assert.ThrowsAny<OperationCanceledException>(() => new ProcessCommandExecutor().Execute(Bash("sleep 30"), 5, cts.Token));
        // The 20 s bound shows that neither run waited out its 30 s sleep.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Returns the preset exit code with fixed output text and keeps the last start info for
    /// inspection.
    /// </summary>
    private sealed class FakeExecutor : ICommandExecutor
    {
        public int ExitCode;
        public ProcessStartInfo Last;
        public CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes, CancellationToken ct = default, Action<string> onOutput = null)
        {
            Last = startInfo;
            return new CommandResult(ExitCode, "out", "err");
        }
    }

    [Fact]
    public void EnergyPlus_reports_a_missing_install_first_then_a_failed_run_or_a_missing_eso()
    {
        string before = ToolPaths.EnergyPlusDir;
        try
        {
            var exec = new FakeExecutor();
            var engine = new EnergyPlusEngine(exec);
            // With an install folder that does not exist, RunNative must fail on the install check
            // before it looks at its missing input files.
            ToolPaths.EnergyPlusDir = Path.Combine(TestData.NewDir(), "none");
            var missing = Assert.Throws<FileNotFoundException>(() => engine.RunNative("c", "missing.epjson", "missing.epw"));
            Assert.Contains("EnergyPlus 26.1.0 not found", missing.Message);
            Assert.False(engine.IsAvailable(out string reason));
            Assert.Contains("not found", reason);

            string install = TestData.NewDir();
            // An empty file named energyplus in the folder is enough for IsAvailable to report
            // true.
            File.WriteAllText(Path.Combine(install, "energyplus"), "");
            ToolPaths.EnergyPlusDir = install;
            Assert.True(engine.IsAvailable(out _));
            string dir = TestData.NewDir();
            string input = Path.Combine(dir, "m.epjson");
            File.WriteAllText(input, "{}");
            // The input path with an x appended does not exist, so the input check is the next one
            // to fail.
            Assert.Contains("input not found", Assert.Throws<FileNotFoundException>(() => engine.RunNative(dir, input + "x", TestData.Epw)).Message);

            exec.ExitCode = 2;
            // With the install and input present, exit code 2 becomes an exception. The recorded
            // arguments are -r, -w with the weather file, -p with the prefix, and the input last.
            Assert.Contains("EnergyPlus failed (exit 2)", Assert.Throws<InvalidOperationException>(() => engine.RunNative(dir, input, TestData.Epw, "P")).Message);
            Assert.Equal(dir, exec.Last.WorkingDirectory);
            Assert.Equal(new[] { "-r", "-w", TestData.Epw, "-p", "P", input }, exec.Last.ArgumentList);

            exec.ExitCode = 0;
            // Exit code 0 alone is not enough: the prefix-plus-out.eso file must also exist.
            Assert.Contains("produced no ESO", Assert.Throws<FileNotFoundException>(() => engine.RunNative(dir, input, TestData.Epw, "P")).Message);
            File.WriteAllText(Path.Combine(dir, "Pout.eso"), "");
            // With prefix P the returned path is Pout.eso in the run folder.
            Assert.Equal(Path.Combine(dir, "Pout.eso"), engine.RunNative(dir, input, TestData.Epw, "P"));
        }
        finally { ToolPaths.EnergyPlusDir = before; }
    }

    /// <summary>
    /// Builds a 1 m square in the plane y = 0, from x to x + 1 and z 0 to 1, with normal −y and
    /// reflectance 0.3.
    /// </summary>
    private static RadPolygon Quad(RadiationSurfaceType type, SimulationType sim, double seen, string name, double x)
        => new()
        {
            Type = type, SimulationType = sim, SeenByProbes = seen, Name = name, refl = 0.3, Normal = new Vec3(0, -1, 0),
            Vertices = new[] { new Vec3(x, 0, 1), new Vec3(x, 0, 0), new Vec3(x + 1, 0, 0), new Vec3(x + 1, 0, 1) },
        };

    [Fact]
    public void EpJson_holds_the_kept_surfaces_their_constructions_and_shaders()
    {
        // Five simulated non-sky polygons with views 0.1 to 0.5, plus a sky polygon and an Ambient
        // one; neither of the last two appears among the expected surfaces.
        var polys = new List<RadPolygon>
        {
            Quad(RadiationSurfaceType.Building, SimulationType.Simulated, 0.1, "Brick", 0),
            Quad(RadiationSurfaceType.Building, SimulationType.Simulated, 0.2, "Brick", 1),
            Quad(RadiationSurfaceType.Ground, SimulationType.Simulated, 0.3, "Asphalt", 2),
            Quad(RadiationSurfaceType.Vegetation, SimulationType.Simulated, 0.4, "Lawn", 3),
            Quad(RadiationSurfaceType.Building, SimulationType.Simulated, 0.5, "", 4),
            Quad(RadiationSurfaceType.Sky, SimulationType.Simulated, 0.9, "Sky", 5),
            Quad(RadiationSurfaceType.Building, SimulationType.Ambient, 0.9, "Glass", 6),
        };
        // Two horizontal triangles at z = 5, a 2 m one and a 0.1 m one; only Shader0 is expected
        // in the model.
        var shaders = new List<Vec3[]>
        {
            new[] { new Vec3(0, 0, 5), new Vec3(2, 0, 5), new Vec3(2, 2, 5) },
            new[] { new Vec3(0, 0, 5), new Vec3(0.1, 0, 5), new Vec3(0.1, 0.1, 5) },
        };

        // The 0.2 argument gives the 20th-percentile view threshold checked below.
        var build = EpJsonBuilder.Build(polys, 0.2, 0.1, shaders);
        string path = EpJsonBuilder.WriteEpJsonFile(build, TestData.NewDir(), "Case");
        var json = JObject.Parse(File.ReadAllText(path));

        // The 20th percentile of the simulated views (0.1 … 0.5) is 0.18: the least-seen surface goes.
        Assert.Equal(0.18, build.ViewFactorThreshold, 6);
        var surfaces = (JObject)json["BuildingSurface:Detailed"];
        // Keys are a type letter plus a running index over kept surfaces. The first Brick at 0.1
        // falls below 0.18, the second Brick becomes S_0, and the unnamed Building polygon becomes
        // S_3.
        Assert.Equal(new[] { "S_0", "G_1", "V_2", "S_3" }, surfaces.Properties().Select(p => p.Name));
        // A dropped polygon keeps a null SurfaceName, while a kept one gets the key it was written
        // under.
        Assert.Null(polys[0].SurfaceName);
        Assert.Equal("G_1", polys[2].SurfaceName);
        Assert.Equal("UNZ_0", (string)surfaces["S_0"]["zone_name"]);
        Assert.Equal("Lawn", (string)surfaces["V_2"]["construction_name"]);
        Assert.Equal(-0.05, (double)surfaces["S_0"]["vertices"][0]["vertex_y_coordinate"], 6); // moved off the face along its normal
        Assert.NotNull(json["Material"]["Brick"]);
        // Besides the named materials, a DefaultConstruction material must exist; the polygon with
        // an empty name is among the kept ones.
        Assert.NotNull(json["Material"]["DefaultConstruction"]);
        // The expected 0.7 equals 1 − 0.3, the reflectance Quad gives every polygon.
        Assert.Equal(0.7, (double)json["Material"]["Asphalt"]["solar_absorptance"], 6);
        // Vegetation gets a RoofVegetation material, and a construction of the same name uses it
        // as the outside layer.
        Assert.NotNull(json["Material:RoofVegetation"]["Lawn"]);
        Assert.Equal("Lawn", (string)json["Construction"]["Lawn"]["outside_layer"]);
        Assert.Equal(new[] { "Shader0" }, ((JObject)json["Shading:Building:Detailed"]).Properties().Select(p => p.Name));
        Assert.NotNull(json["Schedule:Constant"]["Off"]);
        Assert.NotNull(json["Zone"]["UNZ_0"]);
        Assert.Equal("Surface Outside Face Temperature", (string)json["Output:Variable"].First.First["variable_name"]);
    }
}
