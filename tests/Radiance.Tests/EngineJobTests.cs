/*
 * Runs the full MRT scene end to end with an MRT Settings component wired in. It switches Radiance
 * reflections and EnergyPlus surface temperatures on or off and picks the Native or Docker engine.
 * Run points the static ToolPaths folders and PATH at folders under the repository's stubs
 * directory, builds and solves the scene through MrtJobTests, and restores those globals in a
 * finally block. That shared global state is why the class joins the non-parallel Engines
 * collection. The assertion helpers read the run's ill and ESO files back from the case folder and
 * compare them with the values on the components' outputs.
 */
using Grasshopper.Kernel;
using MetaFOAM;
using Xunit;
using static Radiance.Tests.Host;

namespace Radiance.Tests;

/// <summary>J6–J8: the MRT run with MRT Settings, through the Radiance, EnergyPlus and container stand-ins.</summary>
[Collection("Engines")]
public class EngineJobTests
{
    /// <summary>
    /// Resolves a folder under the repository's stubs directory; for example, Stub("radiance")
    /// gives RepoRoot/stubs/radiance.
    /// </summary>
    private static string Stub(string name) => Path.Combine(TestData.RepoRoot, "stubs", name);

    /// <summary>Runs the MRT scene with MRT Settings; the engine folders and PATH are restored afterwards.</summary>
    private static (GH_Component Mrt, GH_Component Ground, string Work) Run(bool radiance, bool energyPlus, string engine = "Native",
        string parallelize = null, string radianceDir = null, string energyPlusDir = null, string path = null)
    {
        // Reads TestData.Epw once and discards the value, so whatever that property does happens
        // before any global setting is swapped.
        _ = TestData.Epw;
        // Saves the three process-wide settings so the finally block can put them back even when
        // building or solving the scene throws.
        string oldRad = ToolPaths.RadianceDir, oldEp = ToolPaths.EnergyPlusDir, oldPath = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // A null argument selects the matching stubs folder; tests pass a new empty folder to
            // make an engine look uninstalled.
            ToolPaths.RadianceDir = radianceDir ?? Stub("radiance");
            ToolPaths.EnergyPlusDir = energyPlusDir ?? Stub("energyplus");
            // PATH is only replaced when one is given, but the finally block restores it
            // unconditionally.
            if (path != null) Environment.SetEnvironmentVariable("PATH", path);
            var (host, mrt, work) = MrtJobTests.MrtScene();
            var settings = host.Place("MRT Settings");
            Wire(settings, "Settings", mrt, "Settings");
            Set(settings, "Radiance Reflections", radiance);
            Set(settings, "EnergyPlus Surfaces", energyPlus);
            // Parallelize keeps its default unless a name is given; the dropdown selects by
            // display name, such as RadianceParallelism.Name(2).
            if (parallelize != null) ((GUI.GH_DropdownParam)In(settings, "Parallelize")).Select(parallelize);
            ((GUI.GH_DropdownParam)In(mrt, "Engine")).Select(engine);
            // Blocks until the MRT component shows a Result or an error, so the swapped folders
            // stay in place for the whole engine run.
            MrtJobTests.RunToEnd(host, mrt);
            // Takes the first MRT Surface in document order; MrtScene places the ground before the
            // building, so the ESO checks look at ground polygons.
            var ground = host.Doc.Objects.OfType<GH_Component>().First(c => c.Name == "MRT Surface");
            return (mrt, ground, work);
        }
        finally
        {
            ToolPaths.RadianceDir = oldRad;
            ToolPaths.EnergyPlusDir = oldEp;
            Environment.SetEnvironmentVariable("PATH", oldPath);
        }
    }

    /// <summary>
    /// The work folder must hold exactly one case folder besides any folders ending in _cache;
    /// Single throws otherwise.
    /// </summary>
    private static string CaseDir(string work) => Directory.GetDirectories(work).Single(d => !d.EndsWith("_cache"));

    /// <summary>
    /// Checks that the Radiance output reached the probes. The ill file of each chunk is read back
    /// and the chunks are joined so that total[hour][sensor] covers every sensor, then probe 1's
    /// total at one hour is compared with that matrix.
    /// </summary>
    private static void AssertIrradianceFromIll(GH_Component mrt, string work, int chunks)
    {
        Assert.Empty(Errors(mrt));
        var probes = Values<RadProbe>(mrt, "Probes");
        string output = Path.Combine(CaseDir(work), "mrt", "Rad", "output");
        // Reads chunk indexes 0 to chunks − 1, taking each file name from AnnualTotalIllFor and
        // looking it up in the case's output folder.
        var total = RadianceSensorChunks.Concatenate(Enumerable.Range(0, chunks)
            .Select(c => DdsIllReader.Read(Path.Combine(output, Path.GetFileName(RadianceDdsSteps.AnnualTotalIllFor(c, chunks))))).ToList());
        Assert.Equal(8760, total.Length);
        var w = new Weather(TestData.Epw);
        // Hour-of-year index 172 × 24 + 12 = 4140, which is hour 12 of day index 172.
        int noon = 172 * 24 + 12;
        // The stand-in's upward sensor sees DNI fully and the whole diffuse sky.
        Assert.Equal(w.DirectNormalRadiation[noon] + w.DiffuseHorizontalRadiation[noon], probes[1].TotalRad[noon], 0);
        // The probe's total must equal the ill entry exactly, with no rounding tolerance.
        Assert.Equal(total[noon][1], probes[1].TotalRad[noon]);
        // Probe 0 at y = 7 must report the full DNI as its direct radiation at that hour, compared
        // to zero decimal places.
        Assert.Equal((float)w.DirectNormalRadiation[noon], probes[0].DirRad[noon], 0);
        // Irradiance on probe 1 must raise its MRT through a positive solar gain.
        Assert.True(probes[1].SolarGain_dMRT[noon] > 0);
    }

    [Fact]
    public void J6_Radiance_native_maps_the_ill_matrices_also_when_chunked()
    {
        var (mrt, _, work) = Run(radiance: true, energyPlus: false);
        AssertIrradianceFromIll(mrt, work, 1);

        // Two-way parallelism splits the two sensors into two chunks, so two ill files are read
        // and a second sensor file, sensors_1.pts, must exist.
        var (chunked, _, chunkedWork) = Run(radiance: true, energyPlus: false, parallelize: RadianceParallelism.Name(2));
        AssertIrradianceFromIll(chunked, chunkedWork, 2);
        Assert.True(File.Exists(Path.Combine(CaseDir(chunkedWork), "mrt", "Rad", "sensors_1.pts")));
    }

    /// <summary>
    /// Loads the ESO file from the case's Ep folder and checks that the first ground polygon
    /// holding a temperature series carries exactly the ESO series for its SurfaceName.
    /// </summary>
    private static void AssertSurfaceTemperaturesFromEso(GH_Component mrt, GH_Component ground, string work)
    {
        Assert.Empty(Errors(mrt));
        var eso = EsoReader.LoadEsoFile(Path.Combine(CaseDir(work), "Ep", "EddySimout.eso"));
        var polys = Value<MrtSurface>(ground, "Surface").Polys;
        var mapped = polys.Where(p => p.SurfaceTemperature != null).ToList();
        Assert.NotEmpty(mapped);
        // ESO records are matched by their Zone field against the polygon's SurfaceName.
        Assert.Equal(eso.First(r => r.Zone == mapped[0].SurfaceName).ToFloatArray(), mapped[0].SurfaceTemperature);
    }

    [Fact]
    public void J7_EnergyPlus_native_hands_surface_temperatures_to_the_longwave_MRT()
    {
        var (mrt, ground, work) = Run(radiance: false, energyPlus: true);
        AssertSurfaceTemperaturesFromEso(mrt, ground, work);

        // This baseline run has both engines off and serves only as the comparison for the
        // longwave check below.
        var (ambient, _, _) = Run(radiance: false, energyPlus: false);
        int noon = 172 * 24 + 12;
        // Sunlit ground is warmer than the air: the longwave MRT rises with it.
        Assert.True(Values<RadProbe>(mrt, "Probes")[1].LongWave_MRT[noon] > Values<RadProbe>(ambient, "Probes")[1].LongWave_MRT[noon] + 1);
    }

    [Fact]
    public void J8_Docker_runs_both_engines_in_the_container()
    {
        // Prepends the docker stubs folder so that a docker command there is found before any
        // other.
        string path = Stub("docker") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        // New empty install folders leave the container as the only route for both engines.
        var (mrt, ground, work) = Run(radiance: true, energyPlus: true, engine: "Docker", radianceDir: TestData.NewDir(), energyPlusDir: TestData.NewDir(), path: path);
        AssertIrradianceFromIll(mrt, work, 1);
        AssertSurfaceTemperaturesFromEso(mrt, ground, work);
        // The case folder must also hold a weather.epw file.
        Assert.True(File.Exists(Path.Combine(CaseDir(work), "weather.epw")));
    }

    [Fact]
    public void Missing_engines_are_reported_by_the_run()
    {
        // An empty install folder makes Radiance unavailable, and the run reports this as a
        // component error instead of throwing.
        var (noRadiance, _, _) = Run(radiance: true, energyPlus: false, radianceDir: TestData.NewDir());
        Assert.Contains(Errors(noRadiance), m => m.StartsWith("MRT run failed: Radiance reflections/diffuse radiation is enabled but Radiance is not available: Radiance binaries not found"));

        // Here the install folder does not exist at all, unlike the empty folder used for
        // Radiance.
        var (noEnergyPlus, ground, _) = Run(radiance: false, energyPlus: true, energyPlusDir: Path.Combine(TestData.NewDir(), "none"));
        Assert.Contains(Errors(noEnergyPlus), m => m.Contains("but EnergyPlus is not available: EnergyPlus 26.1.0 not found"));
        // The core run refuses EnergyPlus without a work folder rather than use ambient temperatures.
        var probe = new RadProbe { Point = new Vec3(0, -10, 1.1), Normal = new Vec3(0, 0, 1) };
        // Calls MrtAnalysis.Run directly with reflections off and a null work folder; the default
        // MrtSettings leave EnergyPlus on, as the expected message shows.
        var noWorkDir = Assert.Throws<InvalidOperationException>(() => MrtAnalysis.Run(new[] { Value<MrtSurface>(ground, "Surface") }, new[] { probe },
            new Weather(TestData.Epw), new MrtSettings { ComputeReflectionsAndDiffuseRadiation = false }, null, TestData.Epw));
        Assert.Equal("EnergyPlus surface temperatures are enabled but no work folder was supplied.", noWorkDir.Message);

        // PATH without the folders that hold a container engine.
        string noEngine = string.Join(Path.PathSeparator, Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .Where(d => !File.Exists(Path.Combine(d, "docker")) && !File.Exists(Path.Combine(d, "podman"))));
        // Only the container engine is missing here; Radiance still points at its stubs folder.
        var (noDocker, _, _) = Run(radiance: true, energyPlus: false, engine: "Docker", path: noEngine);
        Assert.Contains("MRT run failed: Docker engine selected for Radiance but Docker is not available: No container engine found. Install Docker Desktop or Podman.", Errors(noDocker));
    }
}
