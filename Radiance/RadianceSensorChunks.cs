/*
 * Splits a sensor point list into contiguous chunks for parallel Radiance runs and joins their
 * results back. Plan picks a chunk count. Split drops blank lines, sizes ranges with Ranges and
 * writes one file per chunk under Rad/ named by SensorsFile. Concatenate later places the
 * per-chunk hour-by-sensor matrices side by side in the order the chunks are given, so that order
 * must match the range order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Radiance;

/// <summary>
/// Pure helpers for sensor-line chunked parallel Radiance runs.
/// </summary>
public static class RadianceSensorChunks
{
    /// <summary>Minimum sensors per chunk to avoid chunk-spawn overhead.</summary>
    public const int MinSensorsPerChunk = 500;

    /// <summary>
    /// Chooses K chunks, at most <paramref name="coreCount"/> and with at least
    /// <see cref="MinSensorsPerChunk"/> per chunk.
    /// </summary>
    public static int Plan(int sensorCount, int coreCount)
    {
        // Empty input or one usable core gives a single chunk.
        if (sensorCount <= 0 || coreCount <= 1)
            return 1;

        int cores = Math.Max(1, coreCount);
        // Integer division caps the count so each chunk keeps at least 500 sensors. For example,
        // 1800 sensors on 8 cores gives 1800/500 = 3 and min(8, 3) = 3 chunks, while 300 sensors
        // gives 0, which is raised to 1 below.
        int byMinimum = sensorCount / MinSensorsPerChunk;
        int k = Math.Min(cores, byMinimum);
        return Math.Max(1, k);
    }

    /// <summary>Contiguous (start, count) ranges covering sensorCount lines.</summary>
    public static (int Start, int Count)[] Ranges(int sensorCount, int chunkCount)
    {
        if (sensorCount < 0) throw new ArgumentOutOfRangeException(nameof(sensorCount));
        if (chunkCount < 1) throw new ArgumentOutOfRangeException(nameof(chunkCount));

        // There are never more chunks than sensors and always at least one. Ranges(2, 5) yields
        // two one-line chunks, and Ranges(0, 4) yields the single range (0, 0).
        chunkCount = Math.Min(chunkCount, Math.Max(1, sensorCount));
        var result = new (int Start, int Count)[chunkCount];
        int baseSize = sensorCount / chunkCount;
        int remainder = sensorCount % chunkCount;
        int start = 0;
        for (int i = 0; i < chunkCount; i++)
        {
            // The first remainder chunks take one extra line. Ranges(10, 3) gives (0, 4), (4, 3),
            // (7, 3), which are contiguous and sum to 10.
            int count = baseSize + (i < remainder ? 1 : 0);
            result[i] = (start, count);
            start += count;
        }

        return result;
    }

    /// <summary>Relative sensor file path (`/`) for chunk <paramref name="chunkIndex"/>.</summary>
    public static string SensorsFile(int chunkIndex, int chunkCount)
    {
        // A single chunk reads the original file, which is why Split writes no chunk files in that
        // case.
        if (chunkCount <= 1)
            return "Rad/sensors.pts";
        return $"Rad/sensors_{chunkIndex}.pts";
    }

    /// <summary>Reads sensors.pts and writes per-chunk files; returns ranges.</summary>
    public static (int Start, int Count)[] Split(
        string caseDir,
        string sensorsPtsPath,
        int chunkCount)
    {
        string[] all = File.ReadAllLines(sensorsPtsPath);
        var lines = new List<string>(all.Length);
        foreach (string line in all)
        {
            // Blank lines are dropped before sizing, so ranges count only real sensor lines and
            // may differ from a caller's sensor count.
            if (!string.IsNullOrWhiteSpace(line))
                lines.Add(line);
        }

        var ranges = Ranges(lines.Count, chunkCount);
        if (ranges.Length <= 1)
            return ranges;

        for (int i = 0; i < ranges.Length; i++)
        {
            var (start, count) = ranges[i];
            string rel = SensorsFile(i, ranges.Length);
            string path = Path.Combine(caseDir, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, lines.GetRange(start, count));
        }

        return ranges;
    }

    /// <summary>Concatenates per-chunk hour-major matrices along the sensor axis.</summary>
    public static float[][] Concatenate(IReadOnlyList<float[][]> chunks)
    {
        if (chunks == null) throw new ArgumentNullException(nameof(chunks));
        if (chunks.Count == 0) return Array.Empty<float[]>();
        // A single chunk is returned as the same array, without the hour-count checks below.
        if (chunks.Count == 1) return chunks[0] ?? Array.Empty<float[]>();

        int hourCount = -1;
        foreach (float[][] chunk in chunks)
        {
            // Every chunk must have the same nonzero hour count. A missing or short chunk throws
            // instead of producing a merged matrix with gaps.
            int h = chunk?.Length ?? 0;
            if (h == 0)
                throw new InvalidOperationException(
                    "A Radiance sensor chunk produced no rows — check the Radiance log; the chunked run cannot be reassembled from a partial result.");
            if (hourCount < 0)
                hourCount = h;
            else if (h != hourCount)
                throw new InvalidOperationException(
                    "Radiance sensor chunks disagree on hour count (" + hourCount
                    + " vs " + h + "); one of the chunk runs did not complete.");
        }

        var merged = new float[hourCount][];
        for (int row = 0; row < hourCount; row++)
        {
            // Width is summed per hour, so each merged row is as wide as that hour's parts
            // together. Null or empty parts add nothing and are skipped when copying.
            int width = 0;
            foreach (float[][] chunk in chunks)
                width += chunk[row]?.Length ?? 0;

            var line = new float[width];
            int offset = 0;
            foreach (float[][] chunk in chunks)
            {
                float[]? part = chunk[row];
                if (part == null || part.Length == 0) continue;
                Array.Copy(part, 0, line, offset, part.Length);
                offset += part.Length;
            }

            merged[row] = line;
        }

        return merged;
    }
}
