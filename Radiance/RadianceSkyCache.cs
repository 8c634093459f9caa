using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Radiance;

/// <summary>
/// Sky-matrix cache for the DDS chain. The *.smx/sunM4.smx the
/// gendaymtx stage writes are pure functions of the weather, so a
/// content stamp over the EPW lets the whole hourly matrix stage be skipped
/// on repeat runs of the same file.
/// Sensor geometry does NOT participate: matrices are direction-indexed, so
/// they stay valid when the sensor grid changes.
/// </summary>
public static class RadianceSkyCache
{
    // Marker file stored next to the cached matrices.
    private const string StampFile = "Rad/output/sky.stamp";
    /// <summary>
    /// This is the prefix of the stamp string, so changing it invalidates all existing stamps.
    /// Version 2: sunM4.smx holds the sun alone (gendaymtx -d).
    /// </summary>
    private const int StampVersion = 2;

    /// <summary>Relative paths at stake for one weather file.</summary>
    public static string[] MatrixFiles(string weaName) => new[]
    {
        $"Rad/output/{weaName}.smx",
        $"Rad/output/{weaName}d.smx",
        "Rad/output/sunM4.smx",
    };

    /// <summary>
    /// Content stamp for an EPW: "2:&lt;sha256&gt;", or null on any I/O failure
    /// (unreadable file → no caching, and the run proceeds exactly as before).
    /// </summary>
    public static string? Stamp(string epwPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(epwPath) || !File.Exists(epwPath))
                return null;
            using FileStream stream = File.OpenRead(epwPath);
            using SHA256 sha = SHA256.Create();
            // The hash covers the whole file, so any byte change in the EPW gives a different
            // stamp.
            byte[] hash = sha.ComputeHash(stream);
            var sb = new StringBuilder($"{StampVersion}:");
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// True when a matching stamp exists AND all sky-matrix outputs are present
    /// and non-empty. Any doubt (missing stamp, missing/empty file, mismatched
    /// stamp, null/empty inputs) → false, so the caller falls back to a full
    /// sky-matrix generation.
    /// </summary>
    public static bool CanReuse(string? caseDir, string? weaName, string? stamp)
    {
        try
        {
            if (string.IsNullOrEmpty(stamp) || string.IsNullOrWhiteSpace(caseDir))
                return false;
            string stampPath = Path.Combine(caseDir, StampFile);
            if (!File.Exists(stampPath))
                return false;
            // Trimmed so that trailing whitespace in the marker file doesn't cause a spurious
            // miss.
            string existing = File.ReadAllText(stampPath).Trim();
            if (!string.Equals(existing, stamp, StringComparison.Ordinal))
                return false;
            // A null weaName only yields odd file names that fail the existence check, or throws;
            // either way this ends as false.
            foreach (string rel in MatrixFiles(weaName!))
            {
                string path = Path.Combine(caseDir, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path) || new FileInfo(path).Length == 0) return false;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Records the stamp after a successful generation run. No-op when any
    /// matrix output is missing so a half-failed run can never be cached.
    /// </summary>
    public static void Write(string? caseDir, string? weaName, string? stamp)
    {
        try
        {
            if (string.IsNullOrEmpty(stamp) || string.IsNullOrWhiteSpace(caseDir))
                return;
            foreach (string rel in MatrixFiles(weaName!))
            {
                string path = Path.Combine(caseDir, rel.Replace('/', Path.DirectorySeparatorChar));
                // Returning here leaves any older stamp in place; CanReuse still re-checks the
                // files, so that is harmless.
                if (!File.Exists(path) || new FileInfo(path).Length == 0) return;
            }
            string stampPath = Path.Combine(caseDir, StampFile.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(stampPath)!);
            File.WriteAllText(stampPath, stamp);
        }
        catch (Exception)
        {
            // A failed marker write only costs a future cache miss.
        }
    }
}
