using System.Diagnostics;
using MetaFOAM;

namespace Radiance;

/// <summary>
/// EnergyPlus runner for the native (non-Docker) path.
/// </summary>
public sealed class EnergyPlusEngine
{
    private readonly ICommandExecutor _executor;

    public EnergyPlusEngine(ICommandExecutor? executor = null)
    {
        // With no executor given, a real process runner is used; tests can inject their own.
        _executor = executor ?? new ProcessCommandExecutor();
    }

    public string Name => "EnergyPlus (native)";

    /// <summary>True when EnergyPlus is installed; otherwise <paramref name="reason"/> explains.</summary>
    public bool IsAvailable(out string reason)
    {
        try
        {
            // The check throws when EnergyPlus is missing, and the exception message becomes the
            // reason.
            ToolPaths.CheckEnergyPlus();
            reason = "";
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Runs EnergyPlus on a prepared <c>.idf</c> with an <c>.epw</c> weather file and returns the
    /// path of the <c>*out.eso</c> produced next to the input file.
    /// </summary>
    public string RunNative(
        string caseDir,
        string inputFile,
        string epwPath,
        string projectName = "EddySim",
        int timeoutMinutes = 30,
        CancellationToken ct = default,
        Action<string>? onOutput = null)
    {
        // The install check comes before the file checks, so a missing EnergyPlus is reported
        // first.
        ToolPaths.CheckEnergyPlus();
        if (!File.Exists(inputFile))
        {
            throw new FileNotFoundException("EnergyPlus input not found: " + inputFile);
        }
        if (!File.Exists(epwPath))
        {
            throw new FileNotFoundException("EPW not found: " + epwPath);
        }

        // The working directory is the input file's folder, because EnergyPlus writes its outputs
        // there and the ESO lookup below expects them in that place.
        string dir = Path.GetDirectoryName(Path.GetFullPath(inputFile))!;
        ProcessStartInfo psi = new(ToolPaths.EnergyPlusExe)
        {
            WorkingDirectory = dir,
        };
        psi.ArgumentList.Add("-r");                    // readvars: produce *out.csv from *out.eso
        psi.ArgumentList.Add("-w");
        psi.ArgumentList.Add(Path.GetFullPath(epwPath));
        psi.ArgumentList.Add("-p");
        // The -p prefix names the outputs, so the ESO file is named projectName + "out.eso".
        psi.ArgumentList.Add(projectName);
        psi.ArgumentList.Add(Path.GetFullPath(inputFile));

        CommandResult result = _executor.Execute(psi, timeoutMinutes, ct, onOutput);
        // A nonzero exit includes both stderr and stdout in the message, since EnergyPlus may
        // report its errors on either stream.
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"EnergyPlus failed (exit {result.ExitCode}).\n{result.StdErr}\n{result.StdOut}");
        }

        string eso = Path.Combine(dir, projectName + "out.eso");
        // A zero exit code without an ESO file is still treated as a failure.
        if (!File.Exists(eso))
        {
            throw new FileNotFoundException("EnergyPlus produced no ESO at " + eso + ".");
        }
        return eso;
    }
}
