namespace Radiance;

/// <summary>
/// Options of an MRT run. The defaults are the high-fidelity path: Radiance reflections and
/// EnergyPlus surface temperatures both on.
/// </summary>
public class MrtSettings
{
    public bool ComputeReflectionsAndDiffuseRadiation { get; set; } = true;
    public bool ComputeSurfaceTemperatureEnergyPlus { get; set; } = true;
    /// <summary>Run Radiance and EnergyPlus in a container instead of the native installs.</summary>
    public bool UseDockerEngines { get; set; }
    /// <summary>Subdivision level of the sky dome (6 × 4^level faces).</summary>
    public int SkyDomeSubdivisions { get; set; } = SkyDomeLevels.DefaultLevel;
    public MrtQuality RadianceQuality { get; set; } = MrtQuality.Standard;
    /// <summary>A <see cref="Radiance.RadianceParallelism"/> value: Auto, Off or a process count.</summary>
    public int RadianceParallelism { get; set; } = Radiance.RadianceParallelism.Auto;
    /// <summary>Faces below this area (m²) are left out of the thermal model.</summary>
    public double SmallFaceCutoff { get; set; } = 0.1;
    public int EngineTimeoutMinutes { get; set; } = 60;
    /// <summary>Percent of the least-seen surfaces left out of the EnergyPlus model.</summary>
    public double CumulativeViewFactorCutoffPercentile { get; set; } = 20;

    public MrtQualityParameters ResolveRadianceQuality() => MrtQualityPresets.For(RadianceQuality);
}
