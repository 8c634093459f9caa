using System;

namespace Radiance;

/// <summary>
/// The sky-dome resolution levels offered everywhere the simulations pick one.
///
/// Level N gives a dome of 3·4^N patches: 3, 12, 48, 192, 768, 3,072, 12,288,
/// 49,152, 196,608.
/// </summary>
public static class SkyDomeLevels
{
    /// <summary>The largest level offered anywhere; a level above this is a UI error.</summary>
    public const int MaxLevel = 8;

    /// <summary>The default level — what an unset DomeLevel means, and what the
    /// DomeLevel property's initialiser must equal.</summary>
    public const int DefaultLevel = 5;

    /// <summary>
    /// Sky patch count at a given level — 3·4^level, so 5 → 3,072.
    /// Negative or above-range levels are clamped to the offered range rather
    /// than thrown: this is a count for a string, not a validity check.
    /// </summary>
    public static int PatchCount(int level)
    {
        int clamped = Clamp(level);
        // At MaxLevel, 4^8 = 65,536 is exact as a double, so the cast loses nothing, and 3·65,536
        // = 196,608 fits an int.
        return 3 * (int)Math.Pow(4, clamped);
    }

    /// <summary>Map anything to 0..MaxLevel, so a wild value can never index out of the dome.</summary>
    public static int Clamp(int level) => Math.Max(0, Math.Min(MaxLevel, level));

    /// <summary>"5 — 3,072 sky patches".</summary>
    public static string Name(int level)
    {
        int clamped = Clamp(level);
        // N0 groups the digits by the current culture, so 3072 shows as "3,072" under English
        // settings.
        return $"{clamped} — {PatchCount(clamped):N0} sky patches";
    }

    /// <summary>
    /// The items for a dome-level dropdown, in ascending order.
    /// Index equals level, which is what FromName() and the indexed binding need.
    /// </summary>
    public static string[] Names()
    {
        // MaxLevel + 1 entries because level 0 is offered too: nine items, 0..8.
        string[] names = new string[MaxLevel + 1];
        for (int level = 0; level <= MaxLevel; level++)
            names[level] = Name(level);
        return names;
    }

    /// <summary>
    /// Parses a level back out of a Name() string. Anything without a leading
    /// number means the default, and the result is always clamped into range.
    /// </summary>
    public static int FromName(string name)
    {
        // Null or blank text means the default, not level 0.
        if (string.IsNullOrWhiteSpace(name)) return DefaultLevel;

        int value = 0;
        bool any = false;
        foreach (char c in name.Trim())
        {
            // A leading sign is not a digit, so "-3" has no number and falls back to the default.
            if (c is < '0' or > '9') break;
            value = value * 10 + (c - '0');
            any = true;
            // Returns as soon as the running value passes MaxLevel, so "12" gives 8 and a long
            // digit string cannot overflow.
            if (value > MaxLevel) return MaxLevel;
        }
        return any ? Clamp(value) : DefaultLevel;
    }
}
