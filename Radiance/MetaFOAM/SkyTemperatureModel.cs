namespace MetaFOAM;

/// <summary>
/// Hourly effective sky temperature after Clark and Allen: clear-sky emissivity from the dew
/// point, corrected for opaque cloud cover, T_sky = T_db · ε^¼.
/// </summary>
public class SkyTemperatureModel
{
    /// <summary>EPW value for a missing dew point.</summary>
    private const double MissingDewPoint = 99.9;

    /// <summary>Sky temperature per hour, °C or K as asked for.</summary>
    public double[] Temperature { get; }

    public SkyTemperatureModel(double[] dewPointTemp, double[] dryBulbTemp, double[] opaqueSkyCover,
        double[] relativeHumidity, bool celsius)
    {
        Temperature = new double[dryBulbTemp.Length];
        for (int h = 0; h < dryBulbTemp.Length; h++)
        {
            double dp = dewPointTemp[h];
            if (dp >= MissingDewPoint) dp = DewPointFromHumidity(dryBulbTemp[h], relativeHumidity[h]);
            double n = opaqueSkyCover[h];
            double clear = 0.787 + 0.764 * Math.Log((dp + 273.15) / 273.0);
            double eps = clear * (1 + 0.0224 * n - 0.0035 * n * n + 0.00028 * n * n * n);
            double sky = (dryBulbTemp[h] + 273.15) * Math.Pow(eps, 0.25);
            Temperature[h] = celsius ? sky - 273.15 : sky;
        }
    }

    /// <summary>Magnus formula dew point (°C) from dry bulb (°C) and relative humidity (%).</summary>
    private static double DewPointFromHumidity(double dryBulb, double rh)
    {
        const double a = 17.62, b = 243.12;
        double g = Math.Log(Math.Max(rh, 1e-3) / 100.0) + a * dryBulb / (b + dryBulb);
        return b * g / (a - g);
    }
}
