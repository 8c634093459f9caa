/*
 * Reads an EPW file into fixed 8760-slot hourly arrays and computes the sun position of each row.
 * The constructor checks the LOCATION header and takes latitude, longitude, time zone and
 * elevation from its fields 6 to 9. It then skips the header lines and fills array slot after slot
 * from the non-blank data rows, passing each row's month, day and hour to SunPosition. Rows after
 * the 8760th are never read. Too few rows, short rows or non-numeric values throw
 * InvalidDataException.
 */
using System.Globalization;

namespace MetaFOAM;

/// <summary>
/// Annual hourly weather read from an EnergyPlus weather file (.epw), with the sun position of
/// each hour computed from the site location.
/// </summary>
public class Weather
{
    private const int HoursPerYear = 8760;
    private const int HeaderLines = 8;
    /// <summary>
    /// Days before the first of each month in a 365-day year, so March 1 gives 59 + 1 = 60 as a
    /// 1-based day of year.
    /// </summary>
    private static readonly int[] MonthStartDay = { 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334 };

    public double Latitude { get; }
    public double Longitude { get; }
    public double TimeZone { get; }
    public double Elevation { get; }

    public double[] DryBulbTemp { get; } = new double[HoursPerYear];
    public double[] DewPointTemp { get; } = new double[HoursPerYear];
    public double[] RelativeHumidity { get; } = new double[HoursPerYear];
    /// <summary>Horizontal infrared radiation from the sky, W/m².</summary>
    public double[] SkyRadiation { get; } = new double[HoursPerYear];
    public double[] GHorRadiation { get; } = new double[HoursPerYear];
    public double[] DirectNormalRadiation { get; } = new double[HoursPerYear];
    public double[] DiffuseHorizontalRadiation { get; } = new double[HoursPerYear];
    public double[] WindSpeed { get; } = new double[HoursPerYear];
    /// <summary>Opaque sky cover in tenths.</summary>
    public double[] OpaqSkyCover { get; } = new double[HoursPerYear];
    /// <summary>Solar elevation at the middle of each hour, degrees; negative at night.</summary>
    public double[] SolarElevation { get; } = new double[HoursPerYear];
    /// <summary>Solar azimuth at the middle of each hour, degrees clockwise from north.</summary>
    public double[] SolarAzi { get; } = new double[HoursPerYear];

    /// <exception cref="InvalidDataException">The file is not an EPW with 8760 hourly rows.</exception>
    public Weather(string epwPath)
    {
        if (!File.Exists(epwPath)) throw new FileNotFoundException("EPW not found: " + epwPath, epwPath);
        var ci = CultureInfo.InvariantCulture;
        string[] lines = File.ReadAllLines(epwPath);
        if (lines.Length == 0) throw new InvalidDataException("the file is empty");

        string[] loc = lines[0].Split(',');
        if (loc.Length < 10 || !loc[0].Trim().Equals("LOCATION", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("the first line is not an EPW LOCATION header");
        // Parsing uses the invariant culture, so a comma decimal separator fails even on machines
        // whose culture uses one.
        if (!double.TryParse(loc[6], NumberStyles.Float, ci, out double lat) ||
            !double.TryParse(loc[7], NumberStyles.Float, ci, out double lon) ||
            !double.TryParse(loc[8], NumberStyles.Float, ci, out double tz) ||
            !double.TryParse(loc[9], NumberStyles.Float, ci, out double elev))
            throw new InvalidDataException("the LOCATION header has no numeric latitude, longitude, time zone and elevation");
        Latitude = lat; Longitude = lon; TimeZone = tz; Elevation = elev;

        int hour = 0;
        // Data starts after the LOCATION line and seven more header lines, and the loop stops once
        // 8760 slots are filled.
        for (int l = HeaderLines; l < lines.Length && hour < HoursPerYear; l++)
        {
            // A blank line takes no slot, because hour only advances after a parsed row.
            if (string.IsNullOrWhiteSpace(lines[l])) continue;
            string[] f = lines[l].Split(',');
            // Field 23 (opaque sky cover) is the highest index read, hence the 24-field minimum.
            if (f.Length < 24)
                throw new InvalidDataException($"line {l + 1} has {f.Length} fields, an EPW data row has at least 24");
            try
            {
                int month = int.Parse(f[1], ci), day = int.Parse(f[2], ci), hr = int.Parse(f[3], ci);
                DryBulbTemp[hour] = double.Parse(f[6], ci);
                DewPointTemp[hour] = double.Parse(f[7], ci);
                RelativeHumidity[hour] = double.Parse(f[8], ci);
                SkyRadiation[hour] = double.Parse(f[12], ci);
                GHorRadiation[hour] = double.Parse(f[13], ci);
                DirectNormalRadiation[hour] = double.Parse(f[14], ci);
                DiffuseHorizontalRadiation[hour] = double.Parse(f[15], ci);
                WindSpeed[hour] = double.Parse(f[21], ci);
                OpaqSkyCover[hour] = double.Parse(f[23], ci);
                // The month is clamped to 1..12 so the table index stays valid, but the day is not
                // checked. A February 29 row gives 31 + 29 = 60, the same day as March 1. The hour
                // hr - 0.5 is the middle of the EPW hour ending at hr, so hour 1 is evaluated at
                // 0:30.
                int dayOfYear = MonthStartDay[Math.Clamp(month, 1, 12) - 1] + day;
                (SolarElevation[hour], SolarAzi[hour]) = SunPosition(dayOfYear, hr - 0.5, lat, lon, tz);
            }
            catch (FormatException)
            {
                throw new InvalidDataException($"line {l + 1} holds a value that is not a number");
            }
            hour++;
        }
        // A file that ends early leaves the remaining slots at zero, so it is rejected rather than
        // returned partly filled.
        if (hour < HoursPerYear)
            throw new InvalidDataException($"it has {hour} hourly rows, an EPW year has {HoursPerYear}");
    }

    /// <summary>
    /// Solar elevation and azimuth (degrees, azimuth clockwise from north) at a local standard
    /// time, after the NOAA general solar position equations.
    /// </summary>
    public static (double Elevation, double Azimuth) SunPosition(int dayOfYear, double localHour,
        double latitude, double longitude, double timeZone)
    {
        const double Deg = Math.PI / 180.0;
        // Fractional year in radians, 0 at noon of day 1.
        double g = 2 * Math.PI / 365.0 * (dayOfYear - 1 + (localHour - 12) / 24.0);
        // Equation of time in minutes.
        double eqTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g)
                                  - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
        // Solar declination in radians.
        double decl = 0.006918 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g) - 0.006758 * Math.Cos(2 * g)
                      + 0.000907 * Math.Sin(2 * g) - 0.002697 * Math.Cos(3 * g) + 0.00148 * Math.Sin(3 * g);
        // Takes longitude as degrees east and timeZone as hours from UTC, at 4 minutes per degree.
        // With longitude 15, time zone 1, localHour 12 and eqTime 0 this gives 720 + 60 - 60 = 720
        // minutes. The hour angle is then 0, which is solar noon.
        double trueSolarMinutes = localHour * 60 + eqTime + 4 * longitude - 60 * timeZone;
        // The hour angle grows 15° per hour and is negative in the morning.
        double ha = (trueSolarMinutes / 4 - 180) * Deg;
        double lat = latitude * Deg;

        double sinEl = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(ha);
        // The clamp keeps rounding just past ±1 from making Asin return NaN.
        double el = Math.Asin(Math.Clamp(sinEl, -1, 1));
        // Atan2 measures from south. Adding π turns this into clockwise from north, in 0..2π.
        double az = Math.Atan2(Math.Sin(ha), Math.Cos(ha) * Math.Sin(lat) - Math.Tan(decl) * Math.Cos(lat)) + Math.PI;
        // The modulo maps an azimuth of exactly 360 to 0.
        return (el / Deg, az / Deg % 360.0);
    }
}
