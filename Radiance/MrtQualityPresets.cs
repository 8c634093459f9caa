/*
 * Maps each MrtQuality tier to its Radiance sampling parameters, display name and description, and
 * turns menu indices and typed names back into tiers. For, Name and Describe are parallel switches
 * with a Standard fallback for unlisted values; Names, FromName and Menu walk the enum and join
 * those switches, so a new tier needs an arm in each switch to show up correctly. FromIndex clamps
 * any integer into 0 through the value of Reference.
 */
using System;
using System.Text;

namespace Radiance;

/// <summary>
/// The named quality presets and the Radiance sampling parameters each one stands for.
/// </summary>
public static class MrtQualityPresets
{
    /// <summary>
    /// The sun limit weight follows from the sun -ad here, e.g. Draft 0.256 / 256 = 0.001 and
    /// Reference 0.256 / 1024 = 0.00025. The fallback arm recurses once into Standard, which is
    /// matched, so it terminates.
    /// </summary>
    public static MrtQualityParameters For(MrtQuality quality) => quality switch
    {
        MrtQuality.Draft     => new(ambientBounces: 1, ambientDivisions:   512, limitWeight: 0.0005 ,  sunAmbientDivisions: 256),
        MrtQuality.Fast      => new(ambientBounces: 2, ambientDivisions:  1024, limitWeight: 0.00025,  sunAmbientDivisions: 256),
        MrtQuality.Standard  => new(ambientBounces: 3, ambientDivisions:  2000, limitWeight: 0.0001 ,  sunAmbientDivisions: 256),
        MrtQuality.Accurate  => new(ambientBounces: 5, ambientDivisions:  4096, limitWeight: 0.00006,  sunAmbientDivisions: 256),
        MrtQuality.High      => new(ambientBounces: 8, ambientDivisions:  8192, limitWeight: 0.00003,  sunAmbientDivisions: 512),
        MrtQuality.Reference => new(ambientBounces: 12, ambientDivisions: 10000, limitWeight: 0.000025, sunAmbientDivisions: 1024),
        _                    => For(MrtQuality.Standard),
    };

    /// <summary>Clamped, so a value from a menu or an HTTP request can't fall outside the defined tiers.</summary>
    public static MrtQuality FromIndex(int index) => (MrtQuality)Math.Max(0, Math.Min((int)MrtQuality.Reference, index));

    /// <summary>
    /// Unlisted values read as "Standard", so FromName maps that text back to Standard.
    /// </summary>
    public static string Name(MrtQuality quality) => quality switch
    {
        MrtQuality.Draft     => "Draft",
        MrtQuality.Fast      => "Fast",
        MrtQuality.Standard  => "Standard",
        MrtQuality.Accurate  => "Accurate",
        MrtQuality.High      => "High",
        MrtQuality.Reference => "Reference",
        _                    => "Standard",
    };

    /// <summary>Every quality name, in declaration order — for command completers and dropdowns.</summary>
    public static string[] Names()
    {
        var all = (MrtQuality[])Enum.GetValues(typeof(MrtQuality));
        var names = new string[all.Length];
        for (int i = 0; i < all.Length; i++) names[i] = Name(all[i]);
        return names;
    }

    /// <summary>Case-insensitive lookup by <see cref="Name"/>; unknown or empty input yields <see cref="MrtQuality.Standard"/>.</summary>
    public static MrtQuality FromName(string? name)
    {
        // The input is trimmed and compared ordinally ignoring case, so " draft " yields Draft;
        // whitespace-only input skips the loop.
        if (!string.IsNullOrWhiteSpace(name))
            foreach (MrtQuality candidate in Enum.GetValues(typeof(MrtQuality)))
                if (string.Equals(Name(candidate), name.Trim(), StringComparison.OrdinalIgnoreCase))
                    return candidate;
        return MrtQuality.Standard;
    }
    
    public static string Describe(MrtQuality quality) => quality switch
    {
        MrtQuality.Draft     => "sky and sun only, no interreflection — about 10% off Reference",
        MrtQuality.Fast      => "one reflection, for iterating — about 4% off",
        MrtQuality.Standard  => "the historical default — about 2% off",
        MrtQuality.Accurate  => "street-canyon interreflection converging — about 1.4% off",
        MrtQuality.High      => "deep canyons and high-albedo facades — about 0.9% off",
        MrtQuality.Reference => "validation runs — the yardstick the others are measured against",
        _                    => "the historical default",
    };

    public static string Menu()
    {
        var sb = new StringBuilder();
        // Each line reads like "0 Draft: sky and sun only, … [-ab 1 -ad 512 -lw 0.0005 (sun -ad
        // 256)]", using the struct's ToString for the bracket.
        foreach (MrtQuality q in Enum.GetValues(typeof(MrtQuality)))
            sb.AppendLine($"{(int)q} {Name(q)}: {Describe(q)}  [{For(q)}]");
        // TrimEnd drops the newline AppendLine left after the last tier.
        return sb.ToString().TrimEnd();
    }
}
