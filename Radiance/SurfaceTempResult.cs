namespace Radiance;

using System.IO.Compression;

/// <summary>
/// One annual series per receiver point, plus shared metadata describing the run that
/// produced it.
/// </summary>
/// <param name="materialName">
/// The SurfaceTemp assembly name, so the result is self-describing.
/// </param>
/// <param name="weatherName">The weather file's name, for the same reason.</param>
public sealed class SurfaceTempResult
{
    /// <remarks>
    /// Indexed [point][hour]; every point carries the same number of hours.
    /// </remarks>
    public double[][] AnnualByPoint { get; }

    /// <summary>Receiver count — the outer dimension of <see cref="AnnualByPoint"/>.</summary>
    public int PointCount => AnnualByPoint.Length;

    /// <summary>Hours per series; the inner dimension shared by all points.</summary>
    public int HourCount { get; }

    /// <summary>
    /// Never null; an absent name is stored as an empty string.
    /// </summary>
    public string MaterialName { get; }

    public string WeatherName { get; }

    /// <summary>
    /// The jagged array is kept by reference, not copied; later edits to it bypass the shape checks
    /// below.
    /// </summary>
    public SurfaceTempResult(
        double[][] annualByPoint,
        string materialName = null,
        string weatherName = null)
    {
        AnnualByPoint = annualByPoint ?? throw new System.ArgumentNullException(nameof(annualByPoint));
        MaterialName = materialName ?? "";
        WeatherName = weatherName ?? "";

        // The first row fixes the hour count for all points; an empty array gives zero points and
        // zero hours.
        HourCount = annualByPoint.Length == 0 || annualByPoint[0] is null ? 0 : annualByPoint[0].Length;
        for (int p = 0; p < annualByPoint.Length; p++)
        {
            // A null first row passes the count above but still fails here for point 0.
            if (annualByPoint[p] is null)
                throw new System.ArgumentException($"Point {p} has no annual series.", nameof(annualByPoint));
            if (annualByPoint[p].Length != HourCount)
                throw new System.ArgumentException(
                    $"Every point must share one hour count; point {p} has {annualByPoint[p].Length}, " +
                    $"expected {HourCount}.", nameof(annualByPoint));
        }
    }

    /// <summary>All hour indices 0..HourCount-1, for statistics over the whole year.</summary>
    public int[] AllHourIndices()
    {
        // Example: HourCount 8760 gives 0..8759.
        var idx = new int[HourCount];
        for (int h = 0; h < HourCount; h++) idx[h] = h;
        return idx;
    }
}

/// <summary>
/// Per-point statistics over the annual series of a result.
/// </summary>
public static class SurfaceTempStatistics
{
    /// <summary>Per-point mean, min and max over the selected hours.</summary>
    public static (double[] Averages, double[] Minimums, double[] Maximums) PerPoint(
        double[][] annualResults, int[] hourIndices)
    {
        // Null hour indices are passed on unchecked.
        if (annualResults is null) throw new System.ArgumentNullException(nameof(annualResults));
        return AnnualStatistics.PerLocation(annualResults, hourIndices);
    }
}
