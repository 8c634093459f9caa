/*
 * Provides shared test paths: the repository root, found by walking up from the test binary to the
 * first folder that contains stubs, fresh temporary folders, and a synthetic EPW that a Python
 * script makes once and caches under a lock. Run starts an external process, reads both of its
 * streams and throws with the standard error text on a nonzero exit code.
 */
using System.Diagnostics;

namespace Radiance.Tests;

/// <summary>Paths of the repository and a synthetic weather year made by stubs/weather/make_epw.py.</summary>
internal static class TestData
{
    private static readonly object Gate = new();
    private static string _epw;

    public static string RepoRoot { get; } = FindRoot();

    /// <summary>A synthetic EPW at latitude 40 N, longitude 105 W, time zone -7, made once per run.</summary>
    public static string Epw
    {
        get
        {
            lock (Gate)
            {
                // The lock means that concurrent first calls produce only one file; later calls
                // return the cached path.
                if (_epw != null) return _epw;
                string path = Path.Combine(NewDir(), "synthetic.epw");
                Run("python3", Path.Combine(RepoRoot, "stubs", "weather", "make_epw.py"), path, "--lat", "40", "--lon", "-105", "--tz", "-7");
                return _epw = path;
            }
        }
    }

    public static string NewDir()
    {
        // Each call gets its own folder, named with ten hex characters of a new GUID under
        // radiance-tests.
        string dir = Path.Combine(Path.GetTempPath(), "radiance-tests", Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string err = p.StandardError.ReadToEnd();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Any nonzero exit code becomes an exception whose message carries what the process wrote
        // to standard error.
        if (p.ExitCode != 0) throw new InvalidOperationException($"{exe} failed: {err}");
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent;
        // Throws when no ancestor folder contains stubs.
        return dir?.FullName ?? throw new DirectoryNotFoundException("repository root not found");
    }
}
