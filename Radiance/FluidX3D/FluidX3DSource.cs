using System.Diagnostics;
using Radiance;

namespace FluidX3D;

/// <summary>
/// The FluidX3D GPU solver ships as source only: it is cloned with git into the engines' install
/// folder and checked out at a pinned commit.
/// </summary>
public static class FluidX3DSource
{
    public const string RepositoryUrl = "https://github.com/ProjectPhysX/FluidX3D.git";
    public const string PinnedCommit = "f9aba8b3c62bcf9991792166f8dfe95f7c2420ae";
    /// <summary>Environment variable that overrides the pinned commit.</summary>
    public const string CommitVariable = "EDDY3D_FLUIDX3D_COMMIT";

    public static string DefaultSourceDirectory => Path.Combine(ToolPaths.InstallDir, "FluidX3D");

    /// <summary>The configured folder when one is given, else the default.</summary>
    public static string ResolveSourceDirectory(string configured) =>
        string.IsNullOrWhiteSpace(configured) ? DefaultSourceDirectory : configured.Trim();

    /// <summary>True when the folder holds a FluidX3D source tree.</summary>
    public static bool IsValid(string directory) =>
        !string.IsNullOrWhiteSpace(directory)
        && File.Exists(Path.Combine(directory, "src", "lbm.cpp"))
        && File.Exists(Path.Combine(directory, "src", "kernel.cpp"));

    public static string ResolvePinnedCommit()
    {
        string overridden = Environment.GetEnvironmentVariable(CommitVariable);
        return string.IsNullOrWhiteSpace(overridden) ? PinnedCommit : overridden.Trim();
    }

    /// <summary>
    /// Clones the repository into <paramref name="directory"/> and checks out
    /// <paramref name="commit"/>, unless a valid tree is already there and <paramref name="force"/>
    /// is off. Git's failures are thrown.
    /// </summary>
    public static void Ensure(string directory, bool force, out string info, string commit)
    {
        if (!force && IsValid(directory))
        {
            info = $"FluidX3D source already present at {directory}.";
            return;
        }
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(directory))!);
        Git(null, "clone", RepositoryUrl, directory);
        Git(directory, "checkout", "--quiet", commit);
        if (!IsValid(directory))
            throw new InvalidOperationException($"The clone at {directory} holds no FluidX3D source (src/lbm.cpp, src/kernel.cpp).");
        info = $"Cloned {RepositoryUrl} into {directory} at commit {commit}.";
    }

    private static void Git(string workingDirectory, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
        if (workingDirectory != null) psi.WorkingDirectory = workingDirectory;
        foreach (string a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("git could not be started.");
        var stdout = p.StandardOutput.ReadToEndAsync();
        string stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        _ = stdout.Result;
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"git {string.Join(" ", args)} failed (exit {p.ExitCode}): {stderr.Trim()}");
    }
}
