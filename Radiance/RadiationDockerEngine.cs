/*
 * Runs the Radiance DDS chain and EnergyPlus inside a container that sees the case directory at
 * /case. EnsureImageAvailable finds the container engine, probes its daemon, then inspects and if
 * needed pulls each required image: the EnergyPlus image, plus the DDS image when that differs.
 * RunDdsDocker stages weather.epw and helper files in the case, splits the sensors into chunk
 * files, builds the step list and passes it to RunInContainer. RunInContainer runs the steps as
 * one strict bash script in a uniquely named container that is killed on cancellation. The
 * sky-matrix stamp is written only after a successful container run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using MetaFOAM;

namespace Radiance;

public sealed class RadiationDockerEngine
{
    /// <summary>
    /// The host case directory is bind-mounted here and also used as the container working
    /// directory, so step paths like Rad/output/reinsrc.cal resolve under the case.
    /// </summary>
    private const string ContainerMount = "/case";

    /// <summary>
    /// Written verbatim to Rad/output/reinsrc.cal on every DDS run and referenced by that relative
    /// path in the built steps. Its lines end in CRLF.
    /// </summary>
    private const string ReinsrcCal =
        "{ Compute Reinhart sky directions from bin number }\r\n" +
        "DEGREE : PI/180;\r\n" +
        "x1 = .5; x2 = .5;\r\n" +
        "alpha : 90/(MF*7 + .5);\r\n" +
        "tnaz(r) : select(r, 30, 30, 24, 24, 18, 12, 6);\r\n" +
        "rnaz(r) : if(r-(7*MF-.5), 1, MF*tnaz(floor((r+.5)/MF) + 1));\r\n" +
        "raccum(r) : if(r-.5, rnaz(r-1) + raccum(r-1), 0);\r\n" +
        "RowMax : 7*MF + 1;\r\n" +
        "Rmax : raccum(RowMax);\r\n" +
        "Rfindrow(r, rem) : if(rem-rnaz(r)-.5, Rfindrow(r+1, rem-rnaz(r)), r);\r\n" +
        "Rrow = if(Rbin-(Rmax-.5), RowMax-1, Rfindrow(0, Rbin));\r\n" +
        "Rcol = Rbin - raccum(Rrow) - 1;\r\n" +
        "Razi_width = 2*PI / rnaz(Rrow);\r\n" +
        "RAH : alpha*DEGREE;\r\n" +
        "Razi = if(Rbin-.5, (Rcol + x2 - .5)*Razi_width, 2*PI*x2);\r\n" +
        "Ralt = if(Rbin-.5, (Rrow + x1)*RAH, asin(-x1));\r\n" +
        "Romega = if(.5-Rbin, 2*PI, if(Rmax-.5-Rbin,\r\n" +
        "    Razi_width*(sin(RAH*(Rrow+1)) - sin(RAH*Rrow)),\r\n" +
        "    2*PI*(1 - cos(RAH/2)) ) );\r\n" +
        "cos_ralt = cos(Ralt);\r\n" +
        "Dx = sin(Razi)*cos_ralt;\r\n" +
        "Dy = cos(Razi)*cos_ralt;\r\n" +
        "Dz = sin(Ralt);\r\n";

    /// <summary>
    /// Set in RunDdsDocker before the container starts, so after a failed run it still reports the
    /// chunk count that run attempted. It stays 1 until a DDS run sets it.
    /// </summary>
    public int LastChunkCount { get; private set; } = 1;

    /// <summary>
    /// Supplies image names, platforms and the in-container Radiance lib path.
    /// RadEpInstallProfile.Default is used when none is passed.
    /// </summary>
    private readonly RadEpInstallProfile _profile;
    private readonly ICommandExecutor _executor;

    public RadiationDockerEngine(
        RadEpInstallProfile? profile = null,
        ICommandExecutor? executor = null)
    {
        _profile = profile ?? RadEpInstallProfile.Default;
        _executor = executor ?? new ProcessCommandExecutor();
    }

    public string Name => "Radiance + EnergyPlus (Docker)";

    /// <summary>
    /// The container that carries the Radiance DDS toolset. Falls back to
    /// <see cref="RadEpInstallProfile.DockerImageName"/> when no DDS image is set.
    /// </summary>
    private string DdsImage =>
        _profile.DdsDockerImageName ?? _profile.DockerImageName;

    /// <summary>Container platform for DDS runs (null = host native).</summary>
    private string? DdsPlatform =>
        _profile.DdsDockerPlatform ?? _profile.DockerPlatform;

    /// <summary>
    /// Checks only that a container engine executable is found. The daemon and the images are not
    /// checked here.
    /// </summary>
    public bool IsAvailable(out string reason)
    {
        string? dockerExe = DockerEngine.GetDockerPath();
        if (string.IsNullOrEmpty(dockerExe))
        {
            reason = "No container engine found. Install Docker Desktop or Podman.";
            return false;
        }

        reason = "";
        return true;
    }

    /// <summary>
    /// Images this engine instance will exec — the EnergyPlus image plus, when
    /// <see cref="RadEpInstallProfile.DdsDockerImageName"/> is set, the DDS image.
    /// </summary>
    private string[] RequiredImages =>
        DdsImage == _profile.DockerImageName
            ? new[] { _profile.DockerImageName }
            : new[] { _profile.DockerImageName, DdsImage };

    /// <summary>
    /// Verifies every required container image exists locally and, when it does
    /// not, attempts a one-off synchronous <c>docker pull</c> (up to
    /// <paramref name="pullTimeoutMinutes"/>). Returns false (and sets
    /// <paramref name="reason"/>) when an image is still missing.
    /// </summary>
    public bool EnsureImageAvailable(out string reason, int pullTimeoutMinutes = 45)
    {
        string? dockerExe = DockerEngine.GetDockerPath();
        if (string.IsNullOrEmpty(dockerExe))
        {
            reason = "No container engine found. Install Docker Desktop or Podman.";
            return false;
        }

        // Distinguish "the daemon is unreachable" from "the image is missing" so a
        // stopped engine isn't blamed on a registry pull.
        if (!DockerEngine.IsDaemonRunning(out string probeReason, 5000))
        {
            reason = "Container engine not reachable, cannot pull images: " + probeReason;
            return false;
        }

        // Images are handled in order, and the first failed pull returns at once. Images pulled
        // earlier stay local.
        foreach (string image in RequiredImages)
        {
            // Images already present are skipped, so no pull is started when everything is local.
            if (InspectImage(dockerExe, image))
                continue;

            var pull = new System.Diagnostics.ProcessStartInfo(dockerExe);
            pull.ArgumentList.Add("pull");
            // The DDS image takes DdsPlatform and other images take the profile platform. When
            // only one image is required it is also the DDS image, so DdsPlatform applies; that
            // value falls back to DockerPlatform when no DDS platform is set.
            if (!string.IsNullOrEmpty(DdsPlatform) && image == DdsImage)
            {
                pull.ArgumentList.Add("--platform");
                pull.ArgumentList.Add(DdsPlatform);
            }
            else if (!string.IsNullOrEmpty(_profile.DockerPlatform))
            {
                pull.ArgumentList.Add("--platform");
                pull.ArgumentList.Add(_profile.DockerPlatform);
            }
            pull.ArgumentList.Add(image);

            MacDockerPaths.PrependToProcessPath(pull);

            CommandResult result = _executor.Execute(pull, timeoutMinutes: pullTimeoutMinutes);
            // A zero exit is not enough on its own: the image must also inspect successfully
            // afterwards. Otherwise the reason cites the pull's exit code.
            if (result.ExitCode != 0 || !InspectImage(dockerExe, image))
            {
                reason =
                    $"Docker image '{image}' is missing and `docker pull` failed " +
                    $"(exit {result.ExitCode}). Check network/registry access, or fetch it " +
                    $"manually with: docker pull {image}";
                return false;
            }
        }

        reason = "";
        return true;
    }

    private bool InspectImage(string dockerExe, string image)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo(dockerExe);
        startInfo.ArgumentList.Add("image");
        startInfo.ArgumentList.Add("inspect");
        startInfo.ArgumentList.Add(image);

        MacDockerPaths.PrependToProcessPath(startInfo);

        // docker image inspect exits zero when the image is present locally. Each check gets one
        // minute.
        return _executor.Execute(startInfo, timeoutMinutes: 1).ExitCode == 0;
    }

    /// <summary>
    /// Returns false (and sets <paramref name="reason"/>) when the configured
    /// container image isn't present locally. Kept for callers that want a
    /// strict no-network precondition; <see cref="EnsureImageAvailable"/> is the
    /// variant that triggers a pull instead of just failing.
    /// </summary>
    public bool IsImageAvailable(out string reason)
    {
        // There is no daemon probe and no pull here, so an unreachable engine also reports the
        // image as not available locally.
        string? dockerExe = DockerEngine.GetDockerPath();
        if (string.IsNullOrEmpty(dockerExe))
        {
            reason = "No container engine found. Install Docker Desktop or Podman.";
            return false;
        }

        foreach (string image in RequiredImages)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(dockerExe);
            startInfo.ArgumentList.Add("image");
            startInfo.ArgumentList.Add("inspect");
            startInfo.ArgumentList.Add(image);

            MacDockerPaths.PrependToProcessPath(startInfo);

            CommandResult result = _executor.Execute(startInfo, timeoutMinutes: 1);
            if (result.ExitCode != 0)
            {
                reason =
                    $"Docker image '{image}' is not available locally. " +
                    $"Fetch it once with: docker pull {image}";
                return false;
            }
        }

        reason = "";
        return true;
    }

    /// <summary>
    /// Runs the Radiance DDS chain inside the container.
    /// </summary>
    public string RunDdsDocker(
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
        // The EPW is checked before anything is written into the case directory.
        if (!File.Exists(epwPath)) throw new FileNotFoundException("EPW not found: " + epwPath);

        string radDir = Path.Combine(caseDir, "Rad");
        string outDir = Path.Combine(radDir, "output");
        Directory.CreateDirectory(outDir);

        RadianceAssets.WriteSkyGlow(Path.Combine(radDir, "skyglowr1.rad"), "r1");
        RadianceAssets.WriteSkyGlow(Path.Combine(radDir, "skyglowr4.rad"), "r4");
        File.WriteAllText(
            Path.Combine(outDir, "reinsrc.cal"),
            ReinsrcCal);
        // Copied into the case root, overwriting any previous weather.epw, so the container sees
        // it under the fixed path /case/weather.epw.
        File.Copy(epwPath, Path.Combine(caseDir, "weather.epw"), true);
        // Zero or negative means all cores but one, with a minimum of one: 8 cores give 7, and a
        // single core gives 1.
        if (procCount <= 0) procCount = Math.Max(1, Environment.ProcessorCount - 1);

        string? stamp = RadianceSkyCache.Stamp(epwPath);
        // The lookup uses the fixed name weather, so it checks weather.smx, weatherd.smx and
        // sunM4.smx. The stamp hashes the source EPW content, so a different file copied to the
        // same name misses the cache.
        bool skyCacheHit = RadianceSkyCache.CanReuse(caseDir, "weather", stamp);

        // A positive override wins over Plan. Either value is only a request, because Split may
        // return fewer ranges.
        int chunkCount = chunkCountOverride > 0
            ? chunkCountOverride
            : RadianceSensorChunks.Plan(sensorCount, procCount);
        var ranges = RadianceSensorChunks.Split(
            caseDir,
            Path.Combine(caseDir, "Rad", "sensors.pts"),
            chunkCount);
        // Split clamps the count to the non-blank lines of sensors.pts, so the count actually used
        // is taken from the ranges rather than from sensorCount.
        chunkCount = ranges.Length;
        LastChunkCount = chunkCount;

        // Paths are relative to the /case working directory or point into the image's Radiance
        // lib. Per-chunk sensor counts come from the ranges actually written.
        IReadOnlyList<string> commands = RadianceDdsSteps.Build(
            "weather.epw",
            "weather",
            sensorCount,
            procCount,
            reinsrcCal: "Rad/output/reinsrc.cal",
            reinhartCal: _profile.DockerRadianceLib + "/reinhart.cal",
            convertEpw: true,
            quality: quality,
            reuseSkyMatrices: skyCacheHit,
            chunkCount: chunkCount,
            sensorCounts: Array.ConvertAll(ranges, r => r.Count));
        // Uses the DDS image and platform, which fall back to the EnergyPlus ones when unset. The
        // call throws on a nonzero exit.
        string logText = RunInContainer(
            caseDir,
            commands,
            timeoutMinutes,
            DdsImage,
            DdsPlatform,
            ct,
            onOutput);
        // Reached only when the container run succeeded, since RunInContainer throws otherwise. A
        // cache hit leaves the existing stamp untouched.
        if (!skyCacheHit)
            RadianceSkyCache.Write(caseDir, "weather", stamp);
        return logText;
    }

    /// <summary>
    /// Runs EnergyPlus inside the container.
    /// </summary>
    public string RunEnergyPlusDocker(
        string caseDir,
        string inputRelative,
        string epwPath,
        string project = "EddySim",
        int timeoutMinutes = 30,
        CancellationToken ct = default,
        Action<string>? onOutput = null)
    {
        if (!File.Exists(epwPath)) throw new FileNotFoundException("EPW not found: " + epwPath);
        // Same staging as for DDS, so EnergyPlus reads the weather as /case/weather.epw.
        File.Copy(epwPath, Path.Combine(caseDir, "weather.epw"), true);

        // The step changes into Ep first, so inputRelative resolves against the case's Ep folder,
        // while the weather file is given by its absolute container path.
        string[] commands =
        {
            $"cd Ep && energyplus -r -w {ContainerMount}/weather.epw -p {project} {inputRelative}",
        };
        return RunInContainer(
            caseDir,
            commands,
            timeoutMinutes,
            _profile.DockerImageName,
            _profile.DockerPlatform,
            ct,
            onOutput);
    }

    /// <summary>
    /// Joins the steps with newlines after two strict-mode lines, giving the single script that
    /// RunInContainer passes to bash -c. Steps a and b yield four lines.
    /// </summary>
    public static string BuildBashCommand(IReadOnlyList<string> commands)
    {
        // set -e aborts a failed step; set -o pipefail additionally fails a
        // pipeline whose LAST stage succeeds but whose head failed. Both are no-ops
        // on success, so they can only turn a would-be silent continuation into a
        // loud failure — never change behaviour on the success path.
        return "set -e\nset -o pipefail\n" + string.Join("\n", commands);
    }

    private string RunInContainer(
        string caseDir,
        IReadOnlyList<string> commands,
        int timeoutMinutes,
        string image,
        string? platform,
        CancellationToken ct = default,
        Action<string>? onOutput = null)
    {
        string dockerExe = DockerEngine.GetDockerPath()
            ?? throw new InvalidOperationException("No container engine found. Install Docker Desktop or Podman.");
        // Twelve hex characters of a GUID give each run its own container name, which the
        // cancellation callback needs to aim docker kill at this run.
        string containerName = "eddy3d-rad-" + Guid.NewGuid().ToString("N")[..12];

        string bashCommand = BuildBashCommand(commands);
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = dockerExe,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };
        startInfo.ArgumentList.Add("run");
        startInfo.ArgumentList.Add("--rm");
        startInfo.ArgumentList.Add("--name");
        startInfo.ArgumentList.Add(containerName);
        if (!string.IsNullOrEmpty(platform))
        {
            startInfo.ArgumentList.Add("--platform");
            startInfo.ArgumentList.Add(platform);
        }
        // Overriding the entrypoint with bash makes the -c and script arguments after the image
        // name go straight to bash, whatever entrypoint the image defines.
        startInfo.ArgumentList.Add("--entrypoint");
        startInfo.ArgumentList.Add("/bin/bash");
        startInfo.ArgumentList.Add("-v");
        // Bind mount of the host case directory, so outputs written under /case land in caseDir on
        // the host.
        startInfo.ArgumentList.Add(caseDir + ":" + ContainerMount);
        startInfo.ArgumentList.Add("-w");
        startInfo.ArgumentList.Add(ContainerMount);
        startInfo.ArgumentList.Add(image);
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(bashCommand);

        MacDockerPaths.PrependToProcessPath(startInfo);

        // Registers only when the token can fire. The default registration's Dispose does nothing,
        // so the finally block works in both cases.
        CancellationTokenRegistration registration = ct.CanBeCanceled
            ? ct.Register(() =>
            {
                // Best-effort: stop the named container so it doesn't outlive a
                // cancelled run.
                try
                {
                    var kill = new System.Diagnostics.ProcessStartInfo(dockerExe);
                    kill.ArgumentList.Add("kill");
                    kill.ArgumentList.Add(containerName);
                    MacDockerPaths.PrependToProcessPath(kill);
                    _executor.Execute(kill, timeoutMinutes: 1);
                }
                catch { }
            })
            : default;

        try
        {
            // The token and output callback also go to the executor, so cancellation is seen both
            // there and by the kill callback.
            CommandResult result = _executor.Execute(startInfo, timeoutMinutes, ct, onOutput);

            // The error message puts stderr before stdout, while the returned log puts stdout
            // first.
            if (result.ExitCode != 0)
                throw new InvalidOperationException(
                    $"Docker radiation run failed (exit {result.ExitCode}).\n{result.StdErr}\n{result.StdOut}");

            return result.StdOut + result.StdErr;
        }
        finally
        {
            // Unregistering on every exit path keeps a later cancel of the same token from issuing
            // docker kill after this run is over.
            registration.Dispose();
        }
    }
}
