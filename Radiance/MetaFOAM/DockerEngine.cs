using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MetaFOAM;

/// <summary>Finds the container engine (Docker, else Podman) and checks that it answers.</summary>
public static class DockerEngine
{
    private static readonly string[] Names = { "docker", "podman" };

    /// <summary>The engine executable from PATH, then from the usual install folders; null when none.</summary>
    public static string? GetDockerPath()
    {
        bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        string ext = windows ? ".exe" : "";
        foreach (string name in Names)
        {
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                string candidate = Path.Combine(dir.Trim(), name + ext);
                if (File.Exists(candidate)) return candidate;
            }
        }

        var known = new List<string>();
        if (windows)
        {
            string pf = Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
            known.Add(Path.Combine(pf, "Docker", "Docker", "resources", "bin", "docker.exe"));
            known.Add(Path.Combine(pf, "RedHat", "Podman", "podman.exe"));
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            known.AddRange(MacDockerPaths.BinFolders.SelectMany(d => Names.Select(n => Path.Combine(d, n))));
        }
        return known.FirstOrDefault(File.Exists);
    }

    /// <summary>True when the engine's <c>info</c> answers successfully within <paramref name="timeoutMs"/>.</summary>
    public static bool IsDaemonRunning(out string reason, int timeoutMs)
    {
        string? exe = GetDockerPath();
        if (exe == null)
        {
            reason = "No container engine found.";
            return false;
        }
        try
        {
            var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add("info");
            MacDockerPaths.PrependToProcessPath(psi);
            using var p = Process.Start(psi)!;
            var err = p.StandardError.ReadToEndAsync();
            p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(true); } catch (InvalidOperationException) { }
                reason = $"'{exe} info' did not answer within {timeoutMs} ms.";
                return false;
            }
            if (p.ExitCode != 0)
            {
                reason = $"'{exe} info' failed (exit {p.ExitCode}): {err.Result.Trim()}";
                return false;
            }
            reason = "";
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }
}

/// <summary>
/// GUI apps on macOS start with a minimal PATH; Docker Desktop's and Homebrew's bin folders are
/// put in front so the engine and its credential helpers resolve.
/// </summary>
public static class MacDockerPaths
{
    internal static readonly string[] BinFolders =
    {
        "/usr/local/bin", "/opt/homebrew/bin", "/Applications/Docker.app/Contents/Resources/bin",
    };

    public static void PrependToProcessPath(ProcessStartInfo startInfo)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return;
        string current = startInfo.Environment.TryGetValue("PATH", out string? p) ? p ?? "" : "";
        startInfo.Environment["PATH"] = string.Join(":", BinFolders) + (current.Length > 0 ? ":" + current : "");
    }
}

/// <summary>Container platform settings shared by the engine images.</summary>
public sealed class OpenFoamInstallProfile
{
    /// <summary>The image platform that runs natively on this process's architecture.</summary>
    public static string NativeDockerPlatform =>
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "linux/arm64" : "linux/amd64";
}
