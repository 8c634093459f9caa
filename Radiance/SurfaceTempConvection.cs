namespace Radiance;

/// <summary>
/// Convective heat-transfer coefficient per hour, in W/(m²·K). Linear in the wind speed;
/// inputs at this layer are SI units.
/// </summary>
public static class SurfaceTempConvection
{
    /// <summary>
    /// Jurges-style linear approximation: 5.7 + 3.8·v. Calm floor, modest wind slope.
    /// </summary>
    public static double[] HConvective(IReadOnlyList<double> windSpeed)
    {
        var h = new double[windSpeed.Count];
        // Example: 2 m/s gives 5.7 + 7.6 = 13.3 W/(m²K).
        for (int i = 0; i < h.Length; i++) h[i] = 5.7 + 3.8 * windSpeed[i];
        return h;
    }
}
