using MetaFOAM;

namespace Radiance;

/// <summary>
/// A sensor point of the MRT study with its view factors and annual hourly results.
/// </summary>
public class RadProbe
{
    public Vec3 Point { get; set; }
    public Vec3 Normal { get; set; }
    /// <summary>Area the probe stands for, m².</summary>
    public double Area { get; set; }

    /// <summary>View factor to each radiation polygon, index-aligned with the polygon list.</summary>
    public double[] VFtoPolys { get; set; }
    /// <summary>View factor per surface type name (for example "Sky").</summary>
    public Dictionary<string, double> VFtoMaterial { get; set; }

    /// <summary>Hourly total (direct + diffuse) irradiance, W/m².</summary>
    public float[] TotalRad { get; set; }
    /// <summary>Hourly direct irradiance, W/m².</summary>
    public float[] DirRad { get; set; }
    /// <summary>Hourly shortwave MRT increment of a standing person, K.</summary>
    public float[] SolarGain_dMRT { get; set; }
    /// <summary>Hourly long-wave MRT, °C.</summary>
    public float[] LongWave_MRT { get; set; }
    /// <summary>Hourly total MRT, °C.</summary>
    public float[] Mrt { get; set; }
}
