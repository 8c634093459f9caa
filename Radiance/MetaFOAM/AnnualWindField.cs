namespace MetaFOAM;

/// <summary>
/// Annual hourly wind speed at each probe, as the wind study hands it on: Speeds[probe][hour], m/s.
/// </summary>
public class AnnualWindField
{
    public AnnualWindField(float[][] speeds) => Speeds = speeds ?? Array.Empty<float[]>();

    public float[][] Speeds { get; }

    public int ProbeCount => Speeds.Length;
}
