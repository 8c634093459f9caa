namespace Radiance;

using MetaFOAM;

/// <summary>
/// Solar and radiant helpers for the surface-temperature model.
/// </summary>
public static class SurfaceTempSolar
{
    /// <summary>
    /// Convert a surface normal into (tilt, azimuth) in degrees. Tilt is measured from the
    /// upward vertical (0 = facing up, 90 = wall, 180 = facing down); azimuth from north, clockwise.
    /// </summary>
    public static (double tilt, double azimuth) TiltAzimuthFromNormal(Vec3 normal)
    {
        // A zero normal has no defined direction; the result follows Unitized's behaviour on it.
        var n = normal.Unitized();
        // Clamp protects Acos from rounding just outside [-1, 1].
        double tilt = Math.Acos(Math.Clamp(n.Z, -1.0, 1.0)) * 180.0 / Math.PI;
        // Straight up or down has no azimuth; 0 is used there.
        double azimuth = (Math.Abs(n.X) < 1e-12 && Math.Abs(n.Y) < 1e-12)
            ? 0.0
            : Math.Atan2(n.X, n.Y) * 180.0 / Math.PI;
        // Atan2 returns -180..180; this maps to 0..360, e.g. -90 (west) becomes 270.
        if (azimuth < 0) azimuth += 360.0;
        return (tilt, azimuth);
    }

    /// <summary>
    /// "Ideal" sky-view factor: full visibility of the sky hemisphere, attenuated only by the
    /// surface's own tilt. Vertical → 0.5; horizontal-up → 1.0.
    /// </summary>
    public static double IdealSkyViewFactor(double tiltDeg) => (1.0 + Math.Cos(tiltDeg * Math.PI / 180.0)) / 2.0;

    /// <summary>
    /// Effective sky temperature (°C) from horizontal infrared irradiance, solving the
    /// Stefan-Boltzmann fourth-power relation for T_sky.
    /// </summary>
    public static double[] SkyTemperatureC(
        IReadOnlyList<double> infraredHorizontal,
        double emissivity = 0.9)
    {
        // Example: 300 W/m² at emissivity 0.9 gives about 278 K, near 5 °C.
        const double sigma = 5.67e-8;
        var t = new double[infraredHorizontal.Count];
        for (int i = 0; i < t.Length; i++)
        {
            double ir = infraredHorizontal[i];
            // Non-positive infrared gives a 0 °C sky instead of a NaN or zero-kelvin value.
            double kelvin = ir > 0.0 ? Math.Pow(ir / (emissivity * sigma), 0.25) : 273.15;
            t[i] = kelvin - 273.15;
        }
        return t;
    }

    /// <summary>
    /// Sol-air temperature (SAT): the single figure of merit combining ambient air temperature,
    /// sky-radiant temperature, absorbed solar irradiance and surface convection / radiation
    /// coefficients. SAT = (h_c·T_air + h_r·T_rad + α·q_sol) / (h_c + h_r).
    /// </summary>
    public static double[] SolAirTemperature(
        IReadOnlyList<double> tAir,
        IReadOnlyList<double> tRadiant,
        IReadOnlyList<double> qSol,
        double alpha,
        IReadOnlyList<double> hc,
        double hr = 5.0)
    {
        // All series are indexed per hour and must have tAir's length at least.
        var tSa = new double[tAir.Count];
        for (int i = 0; i < tSa.Length; i++)
        {
            // hc is at least 5.7 from HConvective and hr defaults to 5, so the denominator is
            // positive for non-negative wind.
            double denom = hc[i] + hr;
            tSa[i] = (hc[i] * tAir[i] + hr * tRadiant[i] + alpha * qSol[i]) / denom;
        }
        return tSa;
    }
}
