using MetaFOAM;

namespace Radiance;

/// <summary>
/// A planar radiation surface patch of the MRT model.
/// </summary>
public class RadPolygon
{
    /// <summary>Material or construction name of the surface.</summary>
    public string Name { get; set; }
    /// <summary>EnergyPlus surface key assigned when the polygon enters the thermal model.</summary>
    public string SurfaceName { get; set; }
    public RadiationSurfaceType Type { get; set; }
    public SimulationType SimulationType { get; set; }

    public Vec3[] Vertices { get; set; }
    public Vec3 Centroid { get; set; }
    public Vec3 Normal { get; set; }
    public double Area { get; set; }
    /// <summary>Shortwave reflectance, 0..1.</summary>
    public double refl { get; set; }

    /// <summary>Mean view factor of the probes to this polygon.</summary>
    public double SeenByProbes { get; set; }
    /// <summary>Hourly surface temperature from EnergyPlus, °C; null when not simulated.</summary>
    public float[] SurfaceTemperature { get; set; }
    /// <summary>Hourly temperature given by the user for <see cref="SimulationType.TemperatureInput"/> surfaces, °C.</summary>
    public float[] TemperatureOverride { get; set; }
}
