namespace Radiance;

/// <summary>
/// Irradiance transposed onto a tilted surface.
/// </summary>
public static class SurfaceTempIrradiance
{
    /// <summary>
    /// Default ground albedo.
    /// </summary>
    public const double DefaultAlbedo = 0.25;

    /// <summary>
    /// Isotropic-sky diffuse view factor: (1 + cos(β)) / 2.
    /// </summary>
    public static double SkyDiffuseFactor(double tiltDeg)
        => (1.0 + Math.Cos(tiltDeg * Math.PI / 180.0)) / 2.0;

    /// <summary>
    /// Ground-reflected diffuse view factor: ρ · (1 − cos(β)) / 2.
    /// </summary>
    public static double GroundDiffuseFactor(double tiltDeg, double albedo = DefaultAlbedo)
        => albedo * (1.0 - Math.Cos(tiltDeg * Math.PI / 180.0)) / 2.0;

    /// <summary>
    /// Isotropic-sky transpositions of the three weather-file irradiance components.
    /// </summary>
    public static (double[] qSolDirect, double[] qSolDiffuse, double[] qSolGround) Transpose(
        double tiltDeg,
        double azimuthDeg,
        IReadOnlyList<double> solarZenithDeg,
        IReadOnlyList<double> solarAzimuthDeg,
        IReadOnlyList<double> dni,
        IReadOnlyList<double> ghi,
        IReadOnlyList<double> dhi,
        double albedo = DefaultAlbedo)
    {
        // Hour count is taken from dni; the other series must be at least as long.
        int n = dni.Count;
        var sky = new double[n];
        var gnd = new double[n];
        double skyF = SkyDiffuseFactor(tiltDeg);
        double gndF = GroundDiffuseFactor(tiltDeg, albedo);
        for (int i = 0; i < n; i++)
        {
            // Clamping drops negative irradiance readings.
            sky[i] = Math.Max(0.0, dhi[i] * skyF);
            gnd[i] = Math.Max(0.0, ghi[i] * gndF);
        }
        return (TransposeDirect(tiltDeg, azimuthDeg, solarZenithDeg, solarAzimuthDeg, dni), sky, gnd);
    }

    /// <summary>
    /// Surface-normal direct-beam irradiance, clamped at zero when the sun is behind the surface.
    /// </summary>
    public static double[] TransposeDirect(
        double tiltDeg,
        double azimuthDeg,
        IReadOnlyList<double> solarZenithDeg,
        IReadOnlyList<double> solarAzimuthDeg,
        IReadOnlyList<double> dni)
    {
        int n = dni.Count;
        var qd = new double[n];
        double beta = tiltDeg * Math.PI / 180.0;
        double cosB = Math.Cos(beta);
        double sinB = Math.Sin(beta);
        double azR = azimuthDeg * Math.PI / 180.0;
        for (int i = 0; i < n; i++)
        {
            double zen = solarZenithDeg[i] * Math.PI / 180.0;
            double az = solarAzimuthDeg[i] * Math.PI / 180.0;
            // Cosine of the incidence angle; negative when the sun is behind the surface, which
            // the clamp zeroes.
            double cosInc = Math.Cos(zen) * cosB + Math.Sin(zen) * sinB * Math.Cos(az - azR);
            qd[i] = Math.Max(0.0, dni[i] * cosInc);
        }
        return qd;
    }
}
