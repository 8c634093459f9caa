namespace MetaFOAM;

/// <summary>
/// Calendar and sun-vector helpers for annual hourly series (365-day year).
/// </summary>
public class SolarGeometry
{
    private static readonly int[] DaysInMonth = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

    /// <summary>Month (0..11), day of month (1..31) and hour of day (0..23) of an hour of the year.</summary>
    public void HourOfYear_To_MDH(int hourOfYear, ref int month, ref int day, ref int hour)
    {
        int dayOfYear = hourOfYear / 24;
        hour = hourOfYear % 24;
        month = 0;
        while (month < 11 && dayOfYear >= DaysInMonth[month])
        {
            dayOfYear -= DaysInMonth[month];
            month++;
        }
        day = dayOfYear + 1;
    }

    /// <summary>
    /// 12 × 24 representative sun directions (x east, y north, z up), month m hour h at m·24+h:
    /// the normalised mean of that hour's sun directions over the month's days. Where the
    /// representative sun lies below <paramref name="minElevationDeg"/> the vector is zero.
    /// </summary>
    public SunVector[] GetMonthlyRepresentativeSunVectors(IReadOnlyList<double> solarElevation,
        IReadOnlyList<double> solarAzimuth, double minElevationDeg)
    {
        var sum = new double[12 * 24, 3];
        int month = 0, day = 0, hour = 0;
        int hours = Math.Min(solarElevation.Count, solarAzimuth.Count);
        for (int h = 0; h < hours; h++)
        {
            HourOfYear_To_MDH(h, ref month, ref day, ref hour);
            double el = solarElevation[h] * Math.PI / 180.0, az = solarAzimuth[h] * Math.PI / 180.0;
            int k = month * 24 + hour;
            sum[k, 0] += Math.Cos(el) * Math.Sin(az);
            sum[k, 1] += Math.Cos(el) * Math.Cos(az);
            sum[k, 2] += Math.Sin(el);
        }

        var result = new SunVector[12 * 24];
        double minSin = Math.Sin(minElevationDeg * Math.PI / 180.0);
        for (int k = 0; k < result.Length; k++)
        {
            double x = sum[k, 0], y = sum[k, 1], z = sum[k, 2];
            double len = Math.Sqrt(x * x + y * y + z * z);
            if (len <= 0 || z / len < minSin) continue;
            result[k] = new SunVector(x / len, y / len, z / len);
        }
        return result;
    }
}
