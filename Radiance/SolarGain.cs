namespace Radiance;

/// <summary>
/// Shortwave MRT increment of a standing person after the SolarCal model (ASHRAE 55, appendix C):
/// ΔMRT = ERF / (f_eff · h_r), with ERF from the diffuse irradiance (half the body sees the sky
/// hemisphere) and the direct irradiance on the projected area of the body.
/// </summary>
public static class SolarGain
{
    /// <summary>Fraction of the body surface that exchanges radiation, standing.</summary>
    private const double FEff = 0.725;
    /// <summary>Radiative heat transfer coefficient, W/m²K.</summary>
    private const double Hr = 6.012;
    /// <summary>Shortwave over long-wave absorptivity of skin and clothing.</summary>
    private const double Absorptivity = 0.7 / 0.95;

    /// <summary>
    /// Per-hour direct coefficient (K per W/m²), zero with the sun at or below the horizon, and
    /// the diffuse coefficient shared by all hours.
    /// </summary>
    public static double[] PrecomputeStandingCoefficients(IReadOnlyList<double> solarElevation, out double kDiff)
    {
        kDiff = 0.5 * FEff * Absorptivity / (FEff * Hr);
        var kDir = new double[solarElevation.Count];
        for (int h = 0; h < kDir.Length; h++)
        {
            double el = solarElevation[h];
            if (el <= 0) continue;
            kDir[h] = FEff * ProjectedAreaFactor(el) * Absorptivity / (FEff * Hr);
        }
        return kDir;
    }

    /// <summary>ΔMRT per hour from a probe's total and direct irradiance; diffuse = total − direct.</summary>
    public static float[] ComputeStanding(double[] kDir, double kDiff, float[] totalRad, float[] dirRad)
    {
        var d = new float[totalRad.Length];
        for (int h = 0; h < d.Length; h++)
        {
            double dir = h < dirRad.Length ? dirRad[h] : 0;
            double k = h < kDir.Length ? kDir[h] : 0;
            d[h] = (float)(k * dir + kDiff * Math.Max(0, totalRad[h] - dir));
        }
        return d;
    }

    /// <summary>ΔMRT for hour-major [hour][sensor] irradiance matrices.</summary>
    public static float[][] ComputeStanding(IReadOnlyList<double> solarElevation, float[][] totalIll, float[][] dirIll)
    {
        double[] kDir = PrecomputeStandingCoefficients(solarElevation, out double kDiff);
        var result = new float[totalIll.Length][];
        for (int h = 0; h < totalIll.Length; h++)
        {
            float[] tot = totalIll[h];
            float[] dir = h < dirIll.Length ? dirIll[h] : Array.Empty<float>();
            double k = h < kDir.Length ? kDir[h] : 0;
            var row = new float[tot.Length];
            for (int s = 0; s < row.Length; s++)
            {
                double direct = s < dir.Length ? dir[s] : 0;
                row[s] = (float)(k * direct + kDiff * Math.Max(0, tot[s] - direct));
            }
            result[h] = row;
        }
        return result;
    }

    /// <summary>Projected-area factor of a standing person, azimuth-averaged, from the solar elevation in degrees.</summary>
    private static double ProjectedAreaFactor(double elevationDeg) =>
        0.308 * Math.Cos(elevationDeg * (0.998 - elevationDeg * elevationDeg / 50000.0) * Math.PI / 180.0);
}
