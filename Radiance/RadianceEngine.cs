using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MetaFOAM;

namespace Radiance;

/// <summary>
/// Runs the Radiance DDS chain on the host by writing a bash script and launching it with an
/// explicitly resolved bash; the Docker variant is RadiationDockerEngine.
/// </summary>
public sealed class RadianceEngine
{
    /// <summary>
    /// Number of sensor chunks the last RunDdsNative call actually used; this is after Split clamps
    /// the count, so it can be lower than the planned or overridden value.
    /// </summary>
    public int LastChunkCount { get; private set; } = 1;

    private static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    private readonly ICommandExecutor _executor;

    public RadianceEngine(ICommandExecutor? executor = null) =>
        _executor = executor ?? new ProcessCommandExecutor();

    public string Name => "Radiance (native)";

    /// <summary>
    /// Availability needs both the Radiance tools and a bash; any exception thrown by the tool
    /// check becomes the reason text instead of propagating.
    /// </summary>
    public bool IsAvailable(out string reason)
    {
        try
        {
            ToolPaths.CheckRadiance();
            return FindBashPath(out reason) != null;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }

    // The DDS chain is a bash pipe pipeline, so native Windows must resolve
    // a bash executable to launch it.
    internal static string? FindBashPath(out string reason)
    {
        if (!IsWindows)
        {
            reason = "";
            return "/bin/bash";
        }
        // When SCOOP is unset, this falls back to the default per-user scoop folder under the
        // profile directory.
        string? scoop = Environment.GetEnvironmentVariable("SCOOP")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "scoop");
        // Candidates are probed in this order and the first existing file wins, so a Program Files
        // install takes precedence over a scoop install.
        foreach (string? candidate in new[]
        {
            CombineOrNull(Environment.GetEnvironmentVariable("ProgramFiles"), "Git", "bin", "bash.exe"),
            CombineOrNull(Environment.GetEnvironmentVariable("ProgramFiles(x86)"), "Git", "bin", "bash.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Git", "bin", "bash.exe"),
            Path.Combine(scoop, "apps", "git", "current", "bin", "bash.exe"),
        })
        {
            if (candidate != null && File.Exists(candidate)) { reason = ""; return candidate; }
        }
        reason = "Git Bash not found (it drives the Radiance pipe chain on Windows). "
               + "Install Git for Windows or use the Docker engine.";
        return null;
    }

    /// <summary>
    /// Returns null for an unset environment root, so an undefined ProgramFiles(x86) is skipped
    /// rather than combined into a relative path.
    /// </summary>
    private static string? CombineOrNull(string? root, params string[] parts)
        => string.IsNullOrEmpty(root) ? null : Path.Combine(new[] { root }.Concat(parts).ToArray());

    /// <summary>
    /// Returns the combined stdout and stderr of the script and throws on a nonzero exit. It needs
    /// scene.rad, sceneBlack.rad and sensors.pts in caseDir/Rad; sky matrices are reused when the
    /// EPW stamp still matches.
    /// </summary>
    public string RunDdsNative(
        string caseDir,
        string epwPath,
        int sensorCount,
        int procCount = 0,
        int timeoutMinutes = 30,
        MrtQualityParameters? quality = null,
        CancellationToken ct = default,
        Action<string>? onOutput = null,
        int chunkCountOverride = 0)
    {
        ToolPaths.CheckRadiance();
        if (!File.Exists(epwPath)) throw new FileNotFoundException("EPW not found: " + epwPath);

        string radDir = Path.Combine(caseDir, "Rad");
        string outDir = Path.Combine(radDir, "output");
        Directory.CreateDirectory(outDir);

        RadianceAssets.WriteSkyGlow(Path.Combine(radDir, "skyglowr1.rad"), "r1");
        RadianceAssets.WriteSkyGlow(Path.Combine(radDir, "skyglowr4.rad"), "r4");
        string reinsrcCal = RadianceAssets.EnsureReinhartSourceCal(ToolPaths.RadianceLibDir, outDir);

        // One-file-missing would otherwise surface as an opaque rcontrib error
        // minutes into a chained pipeline; name the culprit up front.
        string reinhartCal = Path.Combine(ToolPaths.RadianceLibDir, "reinhart.cal");
        if (!File.Exists(reinhartCal))
            throw new FileNotFoundException(
                "reinhart.cal is missing from the Radiance lib directory — the install is incomplete and rcontrib would fail mid-chain with an opaque error: " + reinhartCal,
                reinhartCal);

        string[] required = { "scene.rad", "sceneBlack.rad", "sensors.pts" };
        foreach (string file in required)
        {
            string p = Path.Combine(radDir, file);
            if (!File.Exists(p)) throw new FileNotFoundException("Radiance DDS input missing: " + p, p);
        }

        string weaName = Path.GetFileNameWithoutExtension(epwPath);
        // Zero or negative means auto: leave one core free, but never use fewer than one; for
        // example, 8 cores gives 7.
        if (procCount <= 0) procCount = Math.Max(1, Environment.ProcessorCount - 1);

        // Sky-matrix cache: the *.smx/sunM4.smx the gendaymtx stage
        // writes are pure functions of the weather, so a stamp over the EPW
        // lets the whole stage be skipped on repeat runs of the same file.
        string? stamp = RadianceSkyCache.Stamp(epwPath);
        // A null stamp (the EPW could not be hashed) always misses, so the run regenerates the
        // matrices.
        bool skyCacheHit = RadianceSkyCache.CanReuse(caseDir, weaName, stamp);
        if (!skyCacheHit)
            EpwWeaConverter.Convert(epwPath, Path.Combine(outDir, weaName + ".wea"));

        int chunkCount = chunkCountOverride > 0
            ? chunkCountOverride
            : RadianceSensorChunks.Plan(sensorCount, procCount);
        var ranges = RadianceSensorChunks.Split(
            caseDir,
            Path.Combine(radDir, "sensors.pts"),
            chunkCount);
        // Split can return fewer ranges than requested, for example with fewer sensors than
        // chunks; every later step must use this corrected count.
        chunkCount = ranges.Length;

        IReadOnlyList<string> commands = RadianceDdsSteps.Build(
            Fs(epwPath),
            weaName,
            sensorCount,
            procCount,
            reinsrcCal: Fs(reinsrcCal),
            reinhartCal: Fs(reinhartCal),
            convertEpw: false,
            quality: quality,
            reuseSkyMatrices: skyCacheHit,
            chunkCount: chunkCount,
            sensorCounts: Array.ConvertAll(ranges, r => r.Count));
        // Set only after planning succeeds; it is not reset if the script later fails.
        LastChunkCount = chunkCount;

        string script = WriteScript(caseDir, commands);

        // An explicit bash.exe, NOT execvp("bash", …) — the search order could
        // otherwise pick up System32\bash.exe (WSL) first.
        string? bash = FindBashPath(out string whyNot);
        if (bash == null) throw new InvalidOperationException(whyNot);
        var startInfo = new System.Diagnostics.ProcessStartInfo(bash);
        startInfo.ArgumentList.Add(Fs(script));

        CommandResult result = _executor.Execute(startInfo, timeoutMinutes, ct, onOutput);
        if (result.ExitCode != 0)
            throw new InvalidOperationException(
                $"Radiance DDS failed (exit {result.ExitCode}).\n{result.StdErr}\n{result.StdOut}");

        // Commit the cache only after a successful pipeline, so a failed run
        // can never leave stamped-but-incomplete matrices.
        if (!skyCacheHit)
            RadianceSkyCache.Write(caseDir, weaName, stamp);

        // A nonzero exit has already thrown at this point, so only successful runs reach the cache
        // write and this return.
        return result.StdOut + result.StdErr;
    }

    /// <summary>
    /// Environment exports for the generated DDS script: the Radiance tool dirs
    /// are placed ahead of the existing RAYPATH and PATH.
    /// </summary>
    public static IReadOnlyList<string> EnvPreamble()
    {
        // RAYPATH and PATH both begin with "." so the case directory, where the script cds, is
        // searched first.
        string lib = ToolPaths.RadianceLibDir;
        string bin = ToolPaths.RadianceBinDir;
        if (!IsWindows)
            return new[]
            {
                $"export RAYPATH=\".:{lib}:{bin}:$RAYPATH\"",
                $"export PATH=\".:{lib}:{bin}:$PATH\"",
            };

        // Two PATH spellings, each in the dialect its consumer expects:
        //  - RAYPATH is ;-separated, Windows-style, with forward slashes.
        //  - PATH is :-separated, with drive prefixes converted to POSIX form
        //    so bash resolves the entries.
        return new[]
        {
            $"export RAYPATH=\".;{Fs(lib)};{Fs(bin)};$RAYPATH\"",
            $"export PATH=\".:{Posix(lib)}:{Posix(bin)}:$PATH\"",
        };
    }

    /// <summary>
    /// Switches to forward slashes only; the drive letter is left alone, for example "C:\a\b"
    /// becomes "C:/a/b".
    /// </summary>
    private static string Fs(string path) => path.Replace('\\', '/');

    // Drive prefix in POSIX shape: "D:/x" -> "/d/x".
    // Prefix-scoped on purpose: interior forward slashes must survive verbatim.
    // Unix paths pass through Fs() unchanged.
    private static string Posix(string path)
    {
        string fs = Fs(path);
        // Applies only when the second character is a colon; for example "C:\Rad\lib" becomes
        // "/c/Rad/lib".
        return fs.Length >= 2 && fs[1] == ':'
            ? "/" + char.ToLowerInvariant(fs[0]) + fs[2..]
            : fs;
    }

    /// <summary>
    /// Writes run_radiance_dds.sh into caseDir, replacing any previous copy. On non-Windows it adds
    /// execute bits for user, group and other.
    /// </summary>
    private string WriteScript(string caseDir, IReadOnlyList<string> commands)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("#!/bin/bash\n");
        // With set -e and pipefail, a failing stage gives a nonzero exit, which RunDdsNative turns
        // into an exception.
        sb.Append("set -e\n");
        sb.Append("set -o pipefail\n");
        foreach (string line in EnvPreamble())
            sb.Append(line).Append('\n');
        // The cd follows the env exports, so the "." entries in the path variables resolve to the
        // case directory.
        sb.Append($"cd \"{Fs(caseDir)}\"\n");
        foreach (string cmd in commands) sb.Append(cmd).Append('\n');

        string script = Path.Combine(caseDir, "run_radiance_dds.sh");
        File.WriteAllText(script, sb.ToString());
        if (!IsWindows)
            File.SetUnixFileMode(
                script,
                File.GetUnixFileMode(script)
                | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        return script;
    }
}
