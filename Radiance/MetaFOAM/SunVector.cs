namespace MetaFOAM;

/// <summary>
/// Direction towards the sun (x east, y north, z up). The zero vector marks an hour with the
/// sun below the horizon.
/// </summary>
public readonly struct SunVector
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public SunVector(double x, double y, double z)
    {
        X = x; Y = y; Z = z;
    }

    public bool IsZero => X == 0 && Y == 0 && Z == 0;
}
