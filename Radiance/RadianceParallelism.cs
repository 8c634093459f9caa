using System;

namespace Radiance;

/// <summary>
/// The parallelism control for the RADIANCE simulations — what "Auto" means, and
/// the list of explicit counts the control offers. Pure logic: the choice has to
/// resolve to the same sensor chunking whether the UI uses it or a caller asks
/// for it directly, so nobody can drift one of them apart.
/// </summary>
public static class RadianceParallelism
{
    /// <summary>Auto: one process per core.</summary>
    public const int Auto = 0;

    /// <summary>Off: a single process.</summary>
    public const int Off = 1;

    /// <summary>Explicit process counts offered besides Auto and Off.</summary>
    private static readonly int[] ExplicitCounts = { 2, 4, 8, 16 };

    /// <summary>
    /// Auto and Off are matched before the general case, so 0 and 1 never show as a bare count; any
    /// other value, negative included, reads as "N processes".
    /// </summary>
    public static string Name(int value) => value switch
    {
        Auto => "Auto (one per core)",
        Off => "Off (single process)",
        _ => $"{value} processes",
    };

    public static string[] Names()
    {
        // Auto and Off take indices 0 and 1, and the explicit counts follow in ascending order, so
        // index 2 is "2 processes".
        const int FixedItems = 2;
        string[] names = new string[ExplicitCounts.Length + FixedItems];
        names[0] = Name(Auto);
        names[1] = Name(Off);
        for (int i = 0; i < ExplicitCounts.Length; i++)
            names[i + FixedItems] = Name(ExplicitCounts[i]);
        return names;
    }

    public static int FromName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return Auto;

        string trimmed = name.Trim();
        // Prefix match, so every Names() string parses back to its own value.
        if (trimmed.StartsWith("Auto", StringComparison.OrdinalIgnoreCase)) return Auto;
        if (trimmed.StartsWith("Off", StringComparison.OrdinalIgnoreCase)) return Off;

        // Leading digits: "2", "4 processes", "16 (extra cores)".
        int value = 0;
        bool any = false;
        foreach (char c in trimmed)
        {
            if (c is < '0' or > '9') break;
            value = value * 10 + (c - '0');
            any = true;
            // Stops at 1024 as soon as the value passes it, so a long run of digits cannot
            // overflow the int.
            if (value > 1024) return 1024;
        }
        // A leading "0" gives 1 (Off), not Auto; only text with no leading digits means Auto.
        return any ? Math.Max(1, value) : Auto;
    }

    /// <summary>
    /// What the choice resolves to for a specific job — for showing the user
    /// what they actually got rather than what they asked for.
    /// </summary>
    public static string Describe(int value, int sensorCount, int coreCount) => value switch
    {
        Auto => $"auto ({RadianceSensorChunks.Plan(sensorCount, coreCount)} process(es))",
        Off => "off (single process)",
        _ => $"{value} process(es)",
    };
}
