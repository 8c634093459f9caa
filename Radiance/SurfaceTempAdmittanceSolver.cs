namespace Radiance;

using System.Collections.Concurrent;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

/// <summary>
/// Periodic heat solver turning an N-hour driving series into a surface-temperature series.
/// The assembly's thermal transfer function is built per harmonic from its layer matrices,
/// turned into a time-domain kernel, and applied to the driving series by FFT convolution.
/// </summary>
public static class SurfaceTempAdmittanceSolver
{
    /// <summary>
    /// Steady-state U-value via series R-value.
    /// </summary>
    public static double SteadyStateU(SurfaceTempAssembly assembly)
    {
        // Example: RSi 0.13, RSo 0.04 and one 0.2 m layer at 1.0 W/(mK) give R 0.37, U ≈ 2.70.
        double r = assembly.RSi + assembly.RSo;
        // A zero-conductivity layer would divide by zero.
        foreach (var layer in assembly.Layers) r += layer.Thickness / layer.Conductivity;
        return 1.0 / r;
    }

    /// <summary>
    /// Matrix elements for a single homogenous layer:
    ///     γ = sqrt(i·ω / α),  α = λ / (ρ·c)
    ///     M = [[cosh(d·γ),           sinh(d·γ)/(λ·γ)],
    ///          [λ·γ·sinh(d·γ),         cosh(d·γ)   ]]
    /// </summary>
    private static (Complex m11, Complex m12, Complex m21, Complex m22) LayerMatrix(
        SurfaceTempLayer layer, double period)
    {
        double λ = layer.Conductivity;
        // Zero density or specific heat makes α infinite.
        double α = λ / (layer.Density * layer.SpecificHeat);
        double ω = 2.0 * Math.PI / period;
        // γ is complex with equal real and imaginary parts, so cosh and sinh grow fast for thick
        // or low-diffusivity layers.
        var γ = Complex.Sqrt(new Complex(0.0, ω / α));
        var dγ = γ * layer.Thickness;
        var coshTerm = Complex.Cosh(dγ);
        var sinhTerm = Complex.Sinh(dγ);

        var m11 = coshTerm;
        // At the zero-thickness limit this term tends to zero, giving an identity matrix.
        var m12 = sinhTerm / (λ * γ);
        var m21 = λ * γ * sinhTerm;
        var m22 = coshTerm;
        return (m11, m12, m21, m22);
    }

    private static (Complex, Complex, Complex, Complex) MatMul(
        (Complex, Complex, Complex, Complex) a,
        (Complex, Complex, Complex, Complex) b)
    {
        // (a11 a12; a21 a22) * (b11 b12; b21 b22)
        return (a.Item1 * b.Item1 + a.Item2 * b.Item3,
                a.Item1 * b.Item2 + a.Item2 * b.Item4,
                a.Item3 * b.Item1 + a.Item4 * b.Item3,
                a.Item3 * b.Item2 + a.Item4 * b.Item4);
    }

    /// <summary>
    /// Total matrix for an assembly: M_total = M_Si · M_L1 · M_L2 · …, starting from the
    /// inside surface resistance (1, R_Si; 0, 1).
    /// </summary>
    public static (Complex A, Complex B, Complex C, Complex D) TotalMatrix(
        SurfaceTempAssembly assembly, double period)
    {
        // Layers are multiplied from the inside outward, matching the library's listing order; RSo
        // is applied later in the transfer function.
        var m = (new Complex(1.0, 0.0), new Complex(assembly.RSi, 0.0),
                 new Complex(0.0, 0.0), new Complex(1.0, 0.0));
        foreach (var layer in assembly.Layers)
        {
            var lm = LayerMatrix(layer, period);
            // Matrix multiplication is not commutative; the order of layers matters.
            m = MatMul(m, lm);
        }
        return m;
    }

    // ------------------------------------------------------------------
    // Per-assembly derived constants
    // ------------------------------------------------------------------

    // The transfer function depends only on the assembly and the solver geometry (n, dt),
    // never on the per-point driving series. It is memoized by a derived key rather than
    // on the SurfaceTempAssembly reference, so an equivalent assembly built fresh hits the
    // cache too. Cached arrays are only ever read afterwards.
    private static readonly ConcurrentDictionary<string, Complex[]> TransferFunctionCache = new();

    // Forward spectrum of the zero-padded kernel per assembly+geometry. Zero-padding makes
    // linear and circular convolution coincide, so only the driving series' forward
    // transform is paid per point.
    private static readonly ConcurrentDictionary<string, double[]> PaddedKernelCache = new();

    /// <summary>
    /// Numbers use the current culture's formatting; the key is only compared within this process.
    /// </summary>
    private static string AssemblyCacheKey(SurfaceTempAssembly assembly, int n, double dt)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(n).Append('|').Append(dt).Append('|')
          .Append(assembly.RSi).Append('|').Append(assembly.RSo);
        foreach (var layer in assembly.Layers)
        {
            sb.Append('|').Append(layer.Thickness).Append(',').Append(layer.Conductivity)
              .Append(',').Append(layer.Density).Append(',').Append(layer.SpecificHeat);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The thermal transfer function of the assembly, lazily generated and memoised per
    /// (assembly, n, dt) by a stable derived key. Indices 1..n/2 carry
    /// <c>1 / (1 + M11·R_so / M12)</c>; index 0 is zero and, for even n, the last slot is forced real.
    /// </summary>
    private static Complex[] TransferFunction(SurfaceTempAssembly assembly, int n, double dt)
    {
        var key = AssemblyCacheKey(assembly, n, dt);
        // GetOrAdd may run the factory twice under contention; either result is equivalent.
        return TransferFunctionCache.GetOrAdd(key, _ => ComputeTransferFunction(assembly, n, dt));
    }

    private static Complex[] ComputeTransferFunction(SurfaceTempAssembly assembly, int n, double dt)
    {
        // Example: n 8760 and dt 3600 give a one-year window; harmonic i has period one year / i.
        double windowLength = n * dt;
        double rso = assembly.RSo;
        int rfftLen = n / 2;
        var tf = new Complex[rfftLen + 1];
        // Index 0 is left zero; the mean is handled separately by the steady-state term in
        // SolveSurfaceTemperature.
        for (int i = 1; i <= rfftLen; i++)
        {
            double period = windowLength / i;
            var (m11, m12, _, _) = TotalMatrix(assembly, period);
            // Only m11 and m12 enter; RSo outside the matrix closes the outer boundary.
            var yT = Complex.One /
                     (Complex.One + m11 * rso / m12);
            // Only for even n is the top bin the Nyquist bin; for odd n it is a full harmonic.
            if (i == rfftLen && n % 2 == 0)
            {
                // The Nyquist bin of a real series' half spectrum is real.
                yT = new Complex(yT.Real, 0.0);
            }
            tf[i] = yT;
        }
        return tf;
    }

    // ------------------------------------------------------------------
    // Zero-padded FFT convolution of a real series
    //
    // Padding to a power of two of at least 2n-1 makes circular convolution equal
    // to linear convolution; the result is truncated back to n samples.
    // ------------------------------------------------------------------

    private static int PaddedLength(int n)
    {
        // Example: n 8760 needs 17519, padded to 32768.
        int linear = 2 * n - 1;                           // length of the linear convolution
        int L = 1;
        while (L < linear) L <<= 1;
        return L;
    }

    /// <summary>
    /// Interleaved (Re,Im) forward spectrum of the time-domain kernel, zero-padded to
    /// <see cref="PaddedLength"/>; memoised per (assembly, n, dt).
    /// </summary>
    private static double[] PaddedKernelSpectrum(
        SurfaceTempAssembly assembly, int n, double dt)
    {
        var key = AssemblyCacheKey(assembly, n, dt);
        return PaddedKernelCache.GetOrAdd(key, _ => ComputePaddedKernelSpectrum(assembly, n, dt));
    }

    private static double[] ComputePaddedKernelSpectrum(
        SurfaceTempAssembly assembly, int n, double dt)
    {
        var tf = TransferFunction(assembly, n, dt);
        int h = n / 2;
        // Interleaved (Re,Im) X[0..h] spectrum; one inverse real transform gives the
        // n-sample time-domain kernel.
        var coeff = new double[2 * (h + 1)];
        for (int j = 0; j <= h; j++)
        {
            coeff[2 * j] = tf[j].Real;
            coeff[2 * j + 1] = tf[j].Imaginary;
        }
        // InverseReal needs a buffer of n+2 doubles for even n; the time kernel is in the first n
        // slots.
        Fourier.InverseReal(coeff, n, FourierOptions.AsymmetricScaling);

        // Kernel zero-extended to the padded length, then one forward real transform.
        var L = PaddedLength(n);
        // Real transforms need L+2 doubles to hold L/2+1 complex bins.
        var q = new double[2 * (L / 2 + 1)];
        // Only the n kernel samples are copied; the rest stays zero as padding.
        Array.Copy(coeff, q, n);
        Fourier.ForwardReal(q, L, FourierOptions.AsymmetricScaling);
        return q;
    }

    /// <summary>
    /// Convolve the mean-removed driving series with the assembly's kernel on a zero-padded
    /// FFT, and add the steady-state level derived from the U-value, the driving mean and the
    /// internal temperature.
    /// </summary>
    public static double[] SolveSurfaceTemperature(
        IReadOnlyList<double> tDriving,
        SurfaceTempAssembly assembly,
        double tInternal)
    {
        int n = tDriving.Count;
        // An empty series makes Average throw.
        double tMean = tDriving.Average();

        // Mean-removed driving series, zero-padded.
        var L = PaddedLength(n);
        var spec = new double[2 * (L / 2 + 1)];
        // Removing the mean keeps the zero bin out of the convolution since the kernel's zero bin
        // is zero.
        for (int i = 0; i < n; i++) spec[i] = tDriving[i] - tMean;
        Fourier.ForwardReal(spec, L, FourierOptions.AsymmetricScaling);

        // Hourly step is fixed here, so the cache key always carries dt 3600.
        var q = PaddedKernelSpectrum(assembly, n, 3600.0);
        for (int k = 0; k <= L / 2; k++)
        {
            var (xr, xi) = (spec[2 * k], spec[2 * k + 1]);
            var (qr, qi) = (q[2 * k], q[2 * k + 1]);
            spec[2 * k]     = xr * qr - xi * qi;               // element-wise complex multiply
            spec[2 * k + 1] = xr * qi + xi * qr;
        }
        Fourier.InverseReal(spec, L, FourierOptions.AsymmetricScaling);

        double uVal = SteadyStateU(assembly);
        // Steady surface level: the driving mean less the drop across RSo for flux U·(tMean −
        // tInternal).
        double mix = tMean - uVal * (tMean - tInternal) * assembly.RSo;

        var outSeries = new double[n];
        // Adding the tail at i+n folds the linear convolution back to periodic, so the year wraps
        // onto itself.
        for (int i = 0; i < n; i++) outSeries[i] = mix + spec[i] + spec[i + n];
        return outSeries;
    }
}
