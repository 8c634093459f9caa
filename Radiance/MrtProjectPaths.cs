using System;
using System.IO;

namespace Radiance;

/// <summary>
/// Where one named study lives on disk, so a project keeps its output and cache side by side.
/// Naming, sanitisation and the resulting paths, separated from the runner so they can be
/// verified without invoking Radiance or EnergyPlus.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>A <b>named</b> project lives at <c>&lt;workDir&gt;/&lt;name&gt;</c> (the default root when no working
/// directory was given), its cache in an internal <c>_cache</c> subdirectory.</item>
/// <item>An <b>unnamed</b> project keeps the working directory as given and a <c>_cache</c> under the
/// default root.</item>
/// </list>
/// </remarks>
public sealed class MrtProjectPaths
{
    private MrtProjectPaths(string name, string workingDirectory, string cacheDirectory)
    {
        Name             = name;
        WorkingDirectory = workingDirectory;
        CacheDirectory   = cacheDirectory;
    }

    /// <summary>The sanitised project name, empty when unnamed.</summary>
    public string Name { get; }
    public string WorkingDirectory { get; }
    public string CacheDirectory { get; }

    /// <summary>
    /// False also when a name was given but sanitised to nothing.
    /// </summary>
    public bool HasProject => Name.Length > 0;

    /// <summary>Resolve the layout for <paramref name="project"/>, falling back to <paramref name="defaultRoot"/> when no working directory was given.</summary>
    public static MrtProjectPaths Resolve(string? workingDirectory, string? project, string defaultRoot)
    {
        if (string.IsNullOrWhiteSpace(defaultRoot))
            throw new ArgumentException("A default root is required.", nameof(defaultRoot));

        string name = SanitizeName(project);
        // Unnamed: the working directory passes through unchanged, possibly null, and the cache
        // goes under defaultRoot.
        if (name.Length == 0)
            return new MrtProjectPaths("",
                                       workingDirectory,                                // null → caller falls back
                                       Path.Combine(defaultRoot, CacheDirName));

        // Example: workDir null, project " My Study ", defaultRoot "/r" gives name "My_Study",
        // root "/r/My_Study" and cache "/r/My_Study/_cache".
        string root = Path.Combine(string.IsNullOrWhiteSpace(workingDirectory) ? defaultRoot : workingDirectory,
                                   name);
        return new MrtProjectPaths(name, root, Path.Combine(root, CacheDirName));
    }

    /// <summary>The cache subdirectory's name, exposed so the command can advertise it without hard-coding.</summary>
    public const string CacheDirName = "_cache";

    /// <summary>
    /// Filesystem-safe version of <paramref name="raw"/>: surrounding whitespace is trimmed, every character
    /// that is whitespace, invalid in a file name, or a separator becomes <c>_</c>, and leading and trailing
    /// dots/underscores are dropped.
    /// Returns the empty string when nothing usable remains.
    /// </summary>
    public static string SanitizeName(string? raw)
    {
        string? t = raw?.Trim();
        if (string.IsNullOrEmpty(t)) return "";

        char[] invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(t.Length);
        foreach (char c in t)
        {
            // Both slashes are replaced explicitly, because the invalid file-name set differs by
            // platform and may not contain '\\'.
            if (char.IsWhiteSpace(c) || c == '/' || c == '\\' || Array.IndexOf(invalid, c) >= 0)
                sb.Append('_');
            else
                sb.Append(c);
        }
        // Example: "..a b.." becomes "..a_b.." and then "a_b". A name made only of dots,
        // underscores or spaces ends up empty and so unnamed.
        return sb.ToString().Trim('.', '_');
    }
}
