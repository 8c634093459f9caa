using System;
using System.Collections.Generic;
using System.Linq;
using MetaFOAM;

namespace Radiance;

/// <summary>
/// The exterior mean-radiant-temperature matrix: one MRT value per (probe, hour) at the envelope sample
/// points, together with the probe positions, so maps can be drawn afterwards by nearest-point mapping.
/// </summary>
public sealed class MrtResult
{
    /// <param name="annualByProbe">
    /// <c>[probe][hour]</c> in °C. Every probe must carry a series of the same length.
    /// </param>
    /// <param name="points">One point per probe, in the same order.</param>
    public MrtResult(float[][] annualByProbe, IReadOnlyList<Vec3> points)
    {
        // The arrays are stored as given, so later changes by the caller show through.
        AnnualByProbe = annualByProbe ?? throw new ArgumentNullException(nameof(annualByProbe));
        Points        = points ?? throw new ArgumentNullException(nameof(points));

        if (points.Count != annualByProbe.Length)
            throw new ArgumentException(
                $"One point per probe is required ({annualByProbe.Length} expected, got {points.Count}).",
                nameof(points));

        // With zero probes the hour count is 0. A null first series also gives 0 here, but the
        // loop below then rejects probe 0.
        HourCount = annualByProbe.Length == 0 ? 0 : (annualByProbe[0]?.Length ?? 0);
        for (int p = 0; p < annualByProbe.Length; p++)
        {
            if (annualByProbe[p] == null)
                throw new ArgumentException($"Probe {p} has no annual series.", nameof(annualByProbe));
            // Ragged series are rejected, so every [probe][hour] index below HourCount is valid.
            if (annualByProbe[p]!.Length != HourCount)
                throw new ArgumentException(
                    $"Every probe must share one hour count; probe {p} has {annualByProbe[p]!.Length}, " +
                    $"expected {HourCount}.",
                    nameof(annualByProbe));
        }
    }

    /// <summary><c>[probe][hour]</c> MRT in °C.</summary>
    public float[][] AnnualByProbe { get; }

    /// <summary>Probe positions, index-aligned with the first index of <see cref="AnnualByProbe"/>.</summary>
    public IReadOnlyList<Vec3> Points { get; }

    public int ProbeCount => AnnualByProbe.Length;
    public int HourCount { get; }

    /// <summary>Indices of every hour — the exterior result has no occupancy and so no building hours.</summary>
    public int[] AllHourIndices()
    {
        // Example: 8760 hours gives 0..8759.
        var indices = new int[HourCount];
        for (int i = 0; i < HourCount; i++) indices[i] = i;
        return indices;
    }

    /// <summary>
    /// Build the result from the probes a Radiance run has just annotated with <see cref="RadProbe.Mrt"/>.
    /// Probes without an annual series are skipped rather than zero-filled.
    /// </summary>
    /// <returns><c>null</c> when no probe carries a result, so the caller can report a skipped run.</returns>
    public static MrtResult? FromProbes(IReadOnlyList<RadProbe>? probes)
    {
        if (probes == null) return null;

        var annual = new List<float[]>(probes.Count);
        var points = new List<Vec3>(probes.Count);
        foreach (RadProbe p in probes)
        {
            // Skipping shifts indices, so result probe p need not be input probe p. Points stay
            // aligned only with AnnualByProbe.
            if (p?.Mrt == null || p.Mrt.Length == 0) continue;
            annual.Add(p.Mrt);
            points.Add(p.Point);
        }

        if (annual.Count == 0) return null;
        // Probes whose series lengths differ still make the constructor throw.
        return new MrtResult(annual.ToArray(), points);
    }
}
