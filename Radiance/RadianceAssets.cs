using System.IO;

namespace Radiance;

/// <summary>
/// The RADIANCE source directions and the glow materials used by the rfluxmtx
/// runs — embedded in the toolbox rather than expected from a Radiance
/// library file. Writing them ourselves also makes the calculation identical on
/// every machine, whatever is installed beside it.
/// </summary>
public static class RadianceAssets
{
    /// <summary>
    /// Source directions for the Reinhart sky subdivision (reinsrc.cal), embedded.
    /// Computes the bin directions from the bin number, so the coefficient matrix
    /// is correct for any subdivision rather than only MF=4.
    /// </summary>
    public const string ReinhartSourceCal = @"{ Compute Reinhart sky directions from bin number }
DEGREE : PI/180;
x1 = .5; x2 = .5;
alpha : 90/(MF*7 + .5);
tnaz(r) : select(r, 30, 30, 24, 24, 18, 12, 6);
rnaz(r) : if(r-(7*MF-.5), 1, MF*tnaz(floor((r+.5)/MF) + 1));
raccum(r) : if(r-.5, rnaz(r-1) + raccum(r-1), 0);
RowMax : 7*MF + 1;
Rmax : raccum(RowMax);
Rfindrow(r, rem) : if(rem-rnaz(r)-.5, Rfindrow(r+1, rem-rnaz(r)), r);
Rrow = if(Rbin-(Rmax-.5), RowMax-1, Rfindrow(0, Rbin));
Rcol = Rbin - raccum(Rrow) - 1;
Razi_width = 2*PI / rnaz(Rrow);
RAH : alpha*DEGREE;
Razi = if(Rbin-.5, (Rcol + x2 - .5)*Razi_width, 2*PI*x2);
Ralt = if(Rbin-.5, (Rrow + x1)*RAH, asin(-x1));
Romega = if(.5-Rbin, 2*PI, if(Rmax-.5-Rbin,
    Razi_width*(sin(RAH*(Rrow+1)) - sin(RAH*Rrow)),
    2*PI*(1 - cos(RAH/2)) ) );
cos_ralt = cos(Ralt);
Dx = sin(Razi)*cos_ralt;
Dy = cos(Razi)*cos_ralt;
Dz = sin(Ralt);
";

    /// <summary>
    /// Glow materials for the ground and sky dome, both of unit radiance; the
    /// sky dome carries the given subdivision in its rfluxmtx header.
    /// </summary>
    public static string SkyGlow(string subdivision) => @"
#@rfluxmtx u=+Y h=u
void glow groundglow
0
0
4 1 1 1 0

groundglow source ground
0
0
4 0 0 -1 180

#@rfluxmtx u=+Y h=" + subdivision + @"
void glow skyglow
0
0
4 1 1 1 0

skyglow source skydome
0
0
4 0 0 1 180
";

    public static void WriteSkyGlow(string path, string subdivision) =>
        File.WriteAllText(path, SkyGlow(subdivision));

    /// <summary>
    /// Path to a usable reinsrc.cal. If the RADIANCE install already has one we
    /// reference it; otherwise the toolbox writes its own copy to use.
    /// </summary>
    public static string EnsureReinhartSourceCal(string radianceLibDir, string fallbackDir)
    {
        string inRadiance = Path.Combine(radianceLibDir, "reinsrc.cal");
        if (File.Exists(inRadiance)) return inRadiance;

        Directory.CreateDirectory(fallbackDir);
        string fallback = Path.Combine(fallbackDir, "reinsrc.cal");
        if (!File.Exists(fallback)) File.WriteAllText(fallback, ReinhartSourceCal);
        return fallback;
    }
}
