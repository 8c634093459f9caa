using System.Globalization;

namespace Radiance;

/// <summary>
/// The <c>-ab</c>/<c>-ad</c>/<c>-lw</c> sampling parameters of one Radiance quality operating point,
/// plus the ambient divisions used for the sun.
/// </summary>
public readonly struct MrtQualityParameters
{
    public MrtQualityParameters(int ambientBounces, int ambientDivisions,
                                double limitWeight, int sunAmbientDivisions)
    {
        AmbientBounces      = ambientBounces;
        AmbientDivisions    = ambientDivisions;
        LimitWeight         = limitWeight;
        SunAmbientDivisions = sunAmbientDivisions;
    }

    /// <summary>The limit weight linked to <paramref name="ambientDivisions"/>: 1 / (4 · ad).</summary>
    public static double LimitWeightFor(int ambientDivisions) => 1.0 / (4.0 * ambientDivisions);

    /// <summary><c>-ab</c> — ambient bounces (diffuse interreflection depth).</summary>
    public int AmbientBounces { get; }

    /// <summary><c>-ad</c> — the number of directions the diffuse integral is estimated over.</summary>
    public int AmbientDivisions { get; }

    /// <summary><c>-lw</c> — the limit weight below which rays are not followed.</summary>
    public double LimitWeight { get; }

    /// <summary><c>-ad</c> for the sun calculation.</summary>
    public int SunAmbientDivisions { get; }

    /// <summary>The limit weight for the sun calculation: 0.256 / sun <c>-ad</c>.</summary>
    public double SunLimitWeight => 0.256 / SunAmbientDivisions;

    public string LimitWeightFlag    => Flag(LimitWeight);
    public string SunLimitWeightFlag => Flag(SunLimitWeight);

    /// <summary>
    /// Invariant culture keeps '.' as the decimal point in every locale. The custom format never
    /// switches to exponent notation, so 0.00003 prints as "0.00003" rather than "3E-05".
    /// </summary>
    internal static string Flag(double limitWeight) =>
        limitWeight.ToString("0.############", CultureInfo.InvariantCulture);
    
    public override string ToString() =>
        $"-ab {AmbientBounces} -ad {AmbientDivisions} -lw {LimitWeightFlag} (sun -ad {SunAmbientDivisions})";
}
