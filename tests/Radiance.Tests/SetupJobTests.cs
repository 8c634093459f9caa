/*
 * Tests the Install Engines component against a local git repository and stub engine folders, and
 * checks that loading the plug-in registers its widget params only once. The install test first
 * points ToolPaths at empty folders to see everything reported missing, then at stubs while it
 * switches on the install toggles and reads the log. Environment variables and engine paths are
 * reset in finally. The Engines collection keeps these tests from running in parallel with others
 * that share those global settings.
 */
using FluidX3D;
using GUI;
using Grasshopper;
using Xunit;
using static Radiance.Tests.Host;

namespace Radiance.Tests;

/// <summary>J17 Install Engines and J18 plug-in load.</summary>
[Collection("Engines")]
public class SetupJobTests
{
    [Fact]
    public void J17_Install_engines_reports_status_clones_FluidX3D_and_logs_failed_downloads()
    {
        // Confirms that the install directory is the test configuration before anything is
        // deleted.
        Assert.StartsWith("/tmp/radiance-tests/config", ToolPaths.InstallDir);
        // Removing any earlier source makes the install clone again, so the "Cloned" line can
        // appear in the log.
        if (Directory.Exists(FluidX3DSource.DefaultSourceDirectory)) Directory.Delete(FluidX3DSource.DefaultSourceDirectory, true);
        string oldRad = ToolPaths.RadianceDir, oldEp = ToolPaths.EnergyPlusDir;
        // A local repository stands in for the FluidX3D repository; git's insteadOf points the clone at it.
        string repo = TestData.NewDir();
        Directory.CreateDirectory(Path.Combine(repo, "src"));
        File.WriteAllText(Path.Combine(repo, "src", "lbm.cpp"), "// lbm\n");
        File.WriteAllText(Path.Combine(repo, "src", "kernel.cpp"), "// kernel\n");
        TestData.Run("git", "-C", repo, "init", "-q");
        TestData.Run("git", "-C", repo, "add", ".");
        TestData.Run("git", "-C", repo, "-c", "user.name=t", "-c", "user.email=t@example.invalid", "commit", "-qm", "source");
        // HEAD holds "ref: " followed by the ref path; dropping those five characters gives the
        // path of the file that holds the commit hash.
        string commit = File.ReadAllText(Path.Combine(repo, ".git", File.ReadAllText(Path.Combine(repo, ".git", "HEAD")).Trim()[5..])).Trim();
        // GIT_CONFIG_COUNT with KEY_0 and VALUE_0 adds one config entry to every git process
        // started from here. The pinned commit goes in through CommitVariable.
        var env = new Dictionary<string, string>
        {
            ["GIT_CONFIG_COUNT"] = "1",
            ["GIT_CONFIG_KEY_0"] = $"url.{repo}.insteadOf",
            ["GIT_CONFIG_VALUE_0"] = FluidX3DSource.RepositoryUrl,
            [FluidX3DSource.CommitVariable] = commit,
        };
        try
        {
            // The variables are set inside try, so finally clears all of them even when a later
            // step throws.
            foreach (var (k, v) in env) Environment.SetEnvironmentVariable(k, v);
            // New empty folders make all three engines count as missing.
            ToolPaths.RadianceDir = TestData.NewDir();
            ToolPaths.EnergyPlusDir = TestData.NewDir();
            var host = new Host();
            var install = host.Place("Install Engines");
            host.Solve();
            Assert.Equal("Missing: Radiance, EnergyPlus, FluidX3D", install.Message);

            ToolPaths.RadianceDir = Path.Combine(TestData.RepoRoot, "stubs", "radiance");
            ToolPaths.EnergyPlusDir = Path.Combine(TestData.RepoRoot, "stubs", "energyplus");
            Set(install, "Install FluidX3D", true);
            Set(install, "Install Radiance", true);
            host.Solve();
            // The first run both clones FluidX3D and tries Radiance; the Radiance attempt fails,
            // and the log records the error next to the FluidX3D lines.
            string log = Value<string>(install, "Logs");
            Assert.Contains("Missing: FluidX3D", log);
            Assert.Contains($"FluidX3D source ready at {FluidX3DSource.DefaultSourceDirectory}.", log);
            Assert.Contains($"Cloned {FluidX3DSource.RepositoryUrl}", log);
            Assert.Contains("Error installing Radiance: ", log);
            // Both toggles are switched back off after an install attempt, whether it worked or
            // not.
            Assert.False(((GH_ToggleParam)In(install, "Install FluidX3D")).Value);
            Assert.False(((GH_ToggleParam)In(install, "Install Radiance")).Value);

            ToolPaths.RadianceDir = Path.Combine(TestData.RepoRoot, "stubs", "radiance");
            // With both stub folders set and the source cloned, a fresh solve reports every engine
            // installed.
            install.ExpireSolution(true);
            Assert.Equal("All Installed", install.Message);
            // Calling Ensure again with the same commit finds the existing source instead of
            // cloning again.
            FluidX3DSource.Ensure(FluidX3DSource.DefaultSourceDirectory, false, out string info, commit);
            Assert.StartsWith("FluidX3D source already present", info);
        }
        finally
        {
            foreach (var k in env.Keys) Environment.SetEnvironmentVariable(k, null);
            ToolPaths.RadianceDir = oldRad;
            ToolPaths.EnergyPlusDir = oldEp;
        }
    }

    [Fact]
    public void J18_Loading_the_plugin_registers_the_widget_params_once()
    {
        _ = new Host();
        var server = Instances.ComponentServer;
        // Creating the Host has already loaded the plug-in assembly, so loading it a second time
        // returns false.
        Assert.False(server.LoadAssembly(typeof(MrtSolver).Assembly));
        // Register is called again on purpose; the Single checks show it adds no duplicate
        // proxies.
        WidgetParamProxies.Register();
        Assert.Single(server.ObjectProxies, p => p.Type == typeof(GH_DropdownParam));
        Assert.Single(server.ObjectProxies, p => p.Type == typeof(GH_ToggleParam));
        Assert.Contains(server.ObjectProxies, p => p.Name == "MRT" && p.Guid == new Guid("E9D4C5F3-6071-4283-CD44-4F5A6B7C8D93"));
    }
}
