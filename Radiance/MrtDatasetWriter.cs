/*
 * Writes the MRT dataset as CSV part files in hour-major order: for each timestep, one row per
 * sensor in list order. The number of timesteps is the longest solved MRT series among the
 * sensors. Per-hour weather values are looked up once per timestep and shared by that timestep's
 * rows. Any series that is missing or too short yields NaN, and a new part file is opened only at
 * a timestep boundary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Radiance
{
    /// <summary>
    /// Writes the curated MRT dataset: a standalone CSV in long format, where each sensor contributes
    /// one row per hour of the annual simulation. Typed data (probes + annual weather) in, rows out.
    /// </summary>
    public static class MrtDatasetWriter
    {
        /// <summary>Column order of the dataset files.</summary>
        public static readonly string[] Columns =
        {
            "probe_id", "x", "y", "z", "z_relative", "sdf", "building_height",
            "vf_sky", "vf_ground", "vf_building", "vf_vegetation", "vf_tree",
            "hoy", "month", "day", "hour",
            "solar_alt", "solar_azi", "dni", "dhi", "ghi", "dbt", "rh", "wind_speed",
            "dir_rad", "total_rad", "solar_dmrt", "longwave_mrt", "mrt", "utci"
        };

        /// <summary>
        /// Custom formats print up to the shown number of decimals and drop trailing zeros, e.g.
        /// 12.5 with "0.###" prints "12.5", and 0.123456 with "0.#####" prints "0.12346".
        /// </summary>
        private const string Coord = "0.###";
        private const string ViewFactor = "0.#####";
        private const string Angle = "0.###";
        private const string Flux = "0.##";
        private const string Temp = "0.###";

        /// <summary>Cumulative day-of-year at which each month starts (365-day, EPW convention) — HOY → month/day.</summary>
        private static readonly int[] MonthStartDay = { 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334 };

        /// <summary>
        /// Writes the dataset as sequential <c>basename_partNNNN.csv</c> files in
        /// <see cref="MrtDatasetOptions.OutputDirectory"/> and returns their paths. A new part is started
        /// whenever <see cref="MrtDatasetOptions.MaxRowsPerFile"/> would be exceeded. Progress is reported
        /// on the console as percentage lines.
        /// </summary>
        public static IReadOnlyList<string> Write(
            IReadOnlyList<MrtDatasetProbe> probes,
            MetaFOAM.Weather weather,
            MrtDatasetOptions options,
            CancellationToken ct = default)
        {
            if (probes == null || probes.Count == 0)
                throw new ArgumentException("No sensors to curate.", nameof(probes));
            if (options == null)
                throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrWhiteSpace(options.OutputDirectory))
                throw new ArgumentException("An output directory is required.", nameof(options));

            // Null entries and sensors without MRT are skipped here. Sensors with shorter series
            // still get a row for every hour, filled with NaN past their end.
            int hours = 0;
            foreach (MrtDatasetProbe p in probes)
            {
                float[] mrt = p?.Probe?.Mrt;
                if (mrt != null && mrt.Length > hours) hours = mrt.Length;
            }
            if (hours == 0)
                throw new InvalidOperationException("None of the sensors carry solved MRT values — run the MRT component before curating.");

            string dir = options.OutputDirectory;
            Directory.CreateDirectory(dir);
            string basename = string.IsNullOrWhiteSpace(options.BaseName) ? "mrt_dataset" : options.BaseName;
            // Example: with MaxRowsPerFile 1000 and 300 sensors, each part holds 3 timesteps (900
            // rows), because a fourth would make 1200. With MaxRowsPerFile 100, each part holds
            // exactly one timestep of 300 rows.
            int rowsPerFile = Math.Max(options.MaxRowsPerFile, probes.Count); // a file never splits a timestep

            var parts = new List<string>();
            var sb = new StringBuilder(256);
            StreamWriter writer = null;
            int rowsInPart = 0, lastPct = -1;
            try
            {
                for (int h = 0; h < hours; h++)
                {
                    ct.ThrowIfCancellationRequested();

                    // The check runs before a timestep is written, so the first iteration always
                    // opens part 1, and a timestep is never split across parts.
                    if (writer == null || rowsInPart + probes.Count > rowsPerFile)
                    {
                        writer?.Dispose();
                        // Parts are numbered from 1 with four digits, giving
                        // mrt_dataset_part0001.csv and so on.
                        string partPath = Path.Combine(dir, $"{basename}_part{parts.Count + 1:D4}.csv");
                        writer = OpenPart(partPath);
                        parts.Add(partPath);
                        rowsInPart = 0;
                    }

                    // ----- hourly environment, shared by every row of the timestep -----
                    int hoy = h + 1;
                    MonthDay(hoy, out int month, out int day);
                    // Both hour of year and hour of day are 1-based: h = 0 gives hoy 1, January 1,
                    // hour 1, and h = 23 gives hour 24.
                    int hour = h % 24 + 1;
                    // A null weather object or a short series gives NaN for that column instead of
                    // throwing.
                    double solarAlt = At(weather?.SolarElevation, h);
                    double solarAzi = At(weather?.SolarAzi, h);
                    double dni = At(weather?.DirectNormalRadiation, h);
                    double dhi = At(weather?.DiffuseHorizontalRadiation, h);
                    double ghi = At(weather?.GHorRadiation, h);
                    double drybulb = At(weather?.DryBulbTemp, h);
                    double rh = At(weather?.RelativeHumidity, h);
                    double wind = At(weather?.WindSpeed, h);

                    for (int i = 0; i < probes.Count; i++)
                    {
                        MrtDatasetProbe entry = probes[i];
                        RadProbe probe = entry?.Probe;
                        sb.Clear();

                        // probe_id is the position in the probes list, so it matches the column
                        // order only while the list order stays unchanged.
                        sb.Append(i.ToString(CultureInfo.InvariantCulture));
                        Append(sb, probe?.Point.X ?? double.NaN, Coord);
                        Append(sb, probe?.Point.Y ?? double.NaN, Coord);
                        Append(sb, probe?.Point.Z ?? double.NaN, Coord);
                        Append(sb, entry?.ZRelative ?? double.NaN, Coord);
                        Append(sb, entry?.Sdf ?? double.NaN, Coord);
                        Append(sb, entry?.BuildingHeight ?? double.NaN, Coord);

                        // A null dictionary writes NaN for all five view factors, while a present
                        // dictionary that lacks a surface key writes 0.
                        IReadOnlyDictionary<string, double> vf = probe?.VFtoMaterial;
                        Append(sb, ViewFactorFor(vf, "Sky"), ViewFactor);
                        Append(sb, ViewFactorFor(vf, "Ground"), ViewFactor);
                        Append(sb, ViewFactorFor(vf, "Building"), ViewFactor);
                        Append(sb, ViewFactorFor(vf, "Vegetation"), ViewFactor);
                        Append(sb, ViewFactorFor(vf, "Tree"), ViewFactor);

                        sb.Append(',').Append(hoy.ToString(CultureInfo.InvariantCulture));
                        sb.Append(',').Append(month.ToString(CultureInfo.InvariantCulture));
                        sb.Append(',').Append(day.ToString(CultureInfo.InvariantCulture));
                        sb.Append(',').Append(hour.ToString(CultureInfo.InvariantCulture));

                        Append(sb, solarAlt, Angle);
                        Append(sb, solarAzi, Angle);
                        Append(sb, dni, Flux);
                        Append(sb, dhi, Flux);
                        Append(sb, ghi, Flux);
                        Append(sb, drybulb, Temp);
                        Append(sb, rh, Angle);
                        Append(sb, wind, Angle);

                        Append(sb, At(probe?.DirRad, h), Flux);
                        Append(sb, At(probe?.TotalRad, h), Flux);
                        Append(sb, At(probe?.SolarGain_dMRT, h), Temp);
                        Append(sb, At(probe?.LongWave_MRT, h), Temp);
                        Append(sb, At(probe?.Mrt, h), Temp);
                        Append(sb, At(entry?.Utci, h), Temp);

                        // Each Append writes its leading comma, so the row has no trailing comma.
                        // The newline is written explicitly to match the header's line ending.
                        writer.Write(sb.ToString());
                        writer.Write('\n');
                    }

                    // Progress is counted in whole timesteps, matching the rotation check above.
                    rowsInPart += probes.Count;

                    // The multiply is done in long so that very long series cannot overflow. With
                    // 8760 hours, a line is printed only when the integer percent changes, e.g. at
                    // h = 87 (88*100/8760 = 1).
                    int pct = (int)((h + 1) * 100L / hours);
                    if (pct != lastPct)
                    {
                        Console.WriteLine("{%} " + pct.ToString(CultureInfo.InvariantCulture));
                        lastPct = pct;
                    }
                }
            }
            finally
            {
                // Runs on cancellation or error too, so the current part is closed. Part files
                // already written remain on disk, but their paths are not returned.
                writer?.Dispose();
            }

            return parts;
        }

        /// <summary>Total number of rows the current selection would produce (sensors × timesteps).</summary>
        public static long RowCount(IReadOnlyList<MrtDatasetProbe> probes)
        {
            // Uses the same longest-MRT-series rule as Write, so the result equals the total rows
            // Write would produce.
            if (probes == null || probes.Count == 0) return 0;
            int hours = 0;
            foreach (MrtDatasetProbe p in probes)
            {
                float[] mrt = p?.Probe?.Mrt;
                if (mrt != null && mrt.Length > hours) hours = mrt.Length;
            }
            return (long)hours * probes.Count;
        }

        private static StreamWriter OpenPart(string path)
        {
            // UTF-8 without a byte-order mark and a 64 KiB buffer. The header row is written
            // immediately, so every part is a self-contained CSV.
            var writer = new StreamWriter(path, append: false, new UTF8Encoding(false), 64 * 1024) { NewLine = "\n" };
            writer.Write(string.Join(",", Columns));
            writer.Write('\n');
            return writer;
        }

        /// <summary>Appends a comma + value; non-finite values become the plain token <c>NaN</c>.</summary>
        private static void Append(StringBuilder sb, double value, string format)
        {
            sb.Append(',');
            // Infinities are also written as NaN, so every cell is either a number or the NaN
            // token.
            sb.Append(double.IsFinite(value) ? value.ToString(format, CultureInfo.InvariantCulture) : "NaN");
        }

        private static double ViewFactorFor(IReadOnlyDictionary<string, double> vf, string surfaceType)
        {
            if (vf == null) return double.NaN;
            return vf.TryGetValue(surfaceType, out double v) ? v : 0.0;
        }

        /// <summary>
        /// Index is always non-negative here, so only the upper bound is checked.
        /// </summary>
        private static double At(float[] series, int index)
            => series == null || index >= series.Length ? double.NaN : series[index];

        private static double At(double[] series, int index)
            => series == null || index >= series.Length ? double.NaN : series[index];

        private static double At(IReadOnlyList<double> series, int index)
            => series == null || index >= series.Count ? double.NaN : series[index];

        /// <summary>Converts a 365-day, EPW-convention hour of year (1..8760) into month (1..12) and day-of-month (1..31).</summary>
        public static void MonthDay(int hourOfYear, out int month, out int day)
        {
            // Scans months from December down to the first whose start day is not after dayOfYear.
            // Example: hoy 745 gives dayOfYear 31, which stops at m = 1 (start 31), so the result
            // is month 2, day 1. The m > 0 guard makes January the fallback for day 0.
            int dayOfYear = (hourOfYear - 1) / 24;
            int m = 11;
            while (m > 0 && MonthStartDay[m] > dayOfYear) m--;
            month = m + 1;
            day = dayOfYear - MonthStartDay[m] + 1;
        }
    }
}
