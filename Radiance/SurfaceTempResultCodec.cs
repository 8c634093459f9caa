namespace Radiance;

using System.IO;
using System.IO.Compression;
using System.Text;

/// <summary>
/// Serialises a <see cref="SurfaceTempResult"/> for its trip through a Grasshopper GH_ByteArray.
///
/// <para>
/// The annual series are temperatures, quantised to 0.1 °C and then first-differenced
/// along the hour axis. Consecutive hours differ by small amounts, so the differences
/// occupy a handful of symbols and DEFLATE collapses them.
/// </para>
/// </summary>
public static class SurfaceTempResultCodec
{
    /// <summary>
    /// The signature and version are checked first on decode; changing either makes older blobs
    /// decode to null.
    /// </summary>
    private const uint Magic = 0x5453_3345;   // file signature
    private const int Version = 1;

    /// <summary>
    /// Temperatures are stored at 0.1 °C, which keeps the stream compressible.
    /// </summary>
    private const double Scale = 10.0;

    /// <summary>
    /// Bound keeping value×Scale inside short range; values beyond it are clamped and come back as
    /// ±3276.7.
    /// </summary>
    private const double Limit = short.MaxValue / Scale;   // ±3276.7 °C

    public static byte[] Encode(SurfaceTempResult result)
    {
        if (result is null) throw new ArgumentNullException(nameof(result));

        // Delta-encode along the hour axis. ushort two's-complement wraps on decode, so no
        // signed range check is needed: the accumulated integer is the true temperature, the
        // wrapped difference is only a transport trick.
        var total = (long)result.PointCount * result.HourCount;
        // Checked in long so the product cannot overflow before the test.
        if (total > int.MaxValue)
            throw new ArgumentException(
                $"Result is too large to serialize ({result.PointCount} points x {result.HourCount} hours).",
                nameof(result));
        var n = (int)total;
        var low = new byte[n];
        var high = new byte[n];
        int at = 0;
        for (int p = 0; p < result.PointCount; p++)
        {
            var row = result.AnnualByPoint[p];
            // Each point restarts from zero so rows decode independently of one another.
            short prev = 0;
            for (int h = 0; h < result.HourCount; h++)
            {
                // A non-finite hour would poison the accumulation for the whole point - the
                // sum is a prefix sum, so one NaN corrupts every hour after it.
                double v = row[h];
                // Non-finite hours are stored as 0 °C and come back as 0 °C, not NaN.
                if (!double.IsFinite(v)) v = 0.0;

                // Example: 21.37 °C rounds to 214 tenths and decodes as 21.4.
                var cur = (short)System.Math.Round(System.Math.Clamp(v, -Limit, Limit) * Scale);
                // Example: from 214 to -30000 the difference overflows short, wraps, and the
                // decoder's unchecked add wraps back to -30000.
                ushort diff = unchecked((ushort)(short)(cur - prev));
                prev = cur;
                low[at] = unchecked((byte)diff);
                high[at] = unchecked((byte)(diff >> 8));
                at++;
            }
        }

        using var ms = new MemoryStream();
        using (var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(result.PointCount);
            writer.Write(result.HourCount);
            // BinaryWriter length-prefixes strings; Decode reads them with the same UTF-8
            // encoding, so both sides must keep it.
            writer.Write(result.MaterialName);
            writer.Write(result.WeatherName);
            // Scale is written so Decode divides by the stored value rather than the constant.
            writer.Write(Scale);
        }

        // All low bytes are written before all high bytes: interleaving a slowly-varying byte
        // with a near-constant one compresses worse.
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(low, 0, n);
            deflate.Write(high, 0, n);
        }
        // ToArray runs after the deflate block is disposed, so the final compressed block is
        // flushed into the buffer.
        return ms.ToArray();
    }

    /// <summary>
    /// Returns null for bytes this codec did not write, and for any corrupt or truncated payload.
    /// </summary>
    public static SurfaceTempResult Decode(byte[] blob)
    {
        // 16 bytes covers magic, version and the two counts before the strings.
        if (blob is null || blob.Length < 16) return null;
        try
        {
            using var ms = new MemoryStream(blob, writable: false);
            int pointCount, hourCount;
            double scale;
            string material, weather;
            using (var reader = new BinaryReader(ms, Encoding.UTF8, leaveOpen: true))
            {
                if (reader.ReadUInt32() != Magic) return null;
                if (reader.ReadInt32() != Version) return null;
                pointCount = reader.ReadInt32();
                hourCount = reader.ReadInt32();
                material = reader.ReadString();
                weather = reader.ReadString();
                scale = reader.ReadDouble();
            }
            // Bad counts or scale would allocate or divide wrongly; they are treated as foreign
            // data.
            if (pointCount < 0 || hourCount < 0 || scale <= 0) return null;

            var total = (long)pointCount * hourCount;
            // Guards against huge headers allocating before any payload is read.
            if (total > int.MaxValue) return null;
            var n = (int)total;
            var low = new byte[n];
            var high = new byte[n];
            using (var deflate = new DeflateStream(ms, CompressionMode.Decompress))
            {
                // Low bytes are read before high bytes, matching the order Encode wrote them.
                deflate.ReadExactly(low, 0, n);
                deflate.ReadExactly(high, 0, n);
            }

            var rows = new double[pointCount][];
            int at = 0;
            for (int p = 0; p < pointCount; p++)
            {
                var row = new double[hourCount];
                short acc = 0;
                for (int h = 0; h < hourCount; h++)
                {
                    ushort diff = unchecked((ushort)(low[at] | (high[at] << 8)));
                    at++;
                    // Prefix sum of the wrapped differences restores each quantised value exactly.
                    acc = unchecked((short)(acc + (short)diff));
                    row[h] = acc / scale;
                }
                rows[p] = row;
            }
            // The constructor rechecks shape; its exceptions also fall into the catch below.
            return new SurfaceTempResult(rows, material, weather);
        }
        catch (Exception)
        {
            // Truncation surfaces as ArgumentOutOfRangeException or EndOfStreamException
            // depending on which stream runs short; every one of them means "not ours".
            return null;
        }
    }
}
