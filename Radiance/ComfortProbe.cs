using MetaFOAM;

namespace Radiance;

/// <summary>
/// Per-probe comfort record. Carries the hourly Mean Radiant Temperature and wind speed, the UTCI
/// computed from them, and the count of comfortable hours.
/// </summary>
public class ComfortProbe
{
    /// <summary>World-space probe location (metres).</summary>
    public Vec3 Point { get; set; }

    /// <summary>Hourly MRT, °C.</summary>
    public float[] Mrt { get; set; }

    /// <summary>Hourly wind speed at the probe height, m/s.</summary>
    public float[] WindSpeed { get; set; }

    /// <summary>Hourly UTCI, °C.</summary>
    public float[] Utci { get; set; }

    /// <summary>Count of hours whose UTCI sits inside the comfort band.</summary>
    public int ComfortHours { get; set; }
}
