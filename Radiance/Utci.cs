// Input bounds applied by the clamping entry points before the UTCI polynomial:
//   T_air ∈ [-50, 50] °C, T_rad − T_air ∈ [-30, 70] °C, RH ∈ [5, 100] %, v ∈ [0.5, 17] m/s.
//
// Thermal-stress categories (threshold < wins):
//   UTCI < -40      → extreme cold stress
//   UTCI < -27      → very strong cold stress
//   UTCI < -13      → strong cold stress
//   UTCI <   0      → moderate cold stress
//   UTCI <   9      → slight cold stress
//   UTCI <  26      → no thermal stress
//   UTCI <  32      → moderate heat stress
//   UTCI <  38      → strong heat stress
//   UTCI <  46      → very strong heat stress
//   UTCI ≥  46      → extreme heat stress

namespace Radiance;

/// <summary>
/// Static helpers that turn air temperature, humidity, wind speed and mean radiant temperature into
/// a UTCI value in °C, then into a stress category and its label. Every method works only from its
/// arguments, and the class holds no fields.
/// </summary>
public static class Utci
{
    /// <summary>
    /// Unclamped path: the inputs go straight into the polynomial even when they lie outside the
    /// bounds listed in the file header, so results there are extrapolations. Use CalcCorrectBounds
    /// when the weather data may exceed those bounds.
    /// </summary>
    public static double Calc(double airTempC, double relHumidityPct, double windSpeed, double meanRadiantTempC)
    {
        // Humidity is first reduced to vapour pressure because the polynomial takes pa, not
        // relative humidity. Here 0 % gives a pa of 0, and values above 100 % are not capped.
        double pa = VapourPressure(airTempC, relHumidityPct);
        return CalcWithPa(airTempC, pa, windSpeed, meanRadiantTempC);
    }

    /// <summary>
    /// UTCI with input clamping. Use this for one evaluation, or precompute the
    /// temperature-dependent terms once per hour and call <see cref="CalcCorrectBoundsWithPa"/>
    /// for every wind speed and mean radiant temperature.
    /// </summary>
    public static double CalcCorrectBounds(double airTempC, double relHumidityPct, double windSpeed, double meanRadiantTempC)
    {
        // Air temperature and humidity are clamped before the vapour pressure is derived, so pa
        // always comes from in-range values. The clamped air temperature is then passed on, so the
        // radiant-difference bound is measured against it.
        PrecomputeHourlyBounds(airTempC, relHumidityPct, out double clampedAir, out double pa);
        return CalcCorrectBoundsWithPa(clampedAir, pa, windSpeed, meanRadiantTempC);
    }

    /// <summary>
    /// Hourly half of the clamped evaluation: both outputs depend only on air temperature and
    /// humidity. A caller working through many probes in the same hour can compute them once and
    /// reuse them with CalcCorrectBoundsWithPa.
    /// </summary>
    public static void PrecomputeHourlyBounds(double airTempC, double relHumidityPct, out double airTempClampedC, out double vapourPressure)
    {
        const double t_min_air = -50, t_max_air = 50, t_min_RH = 5, t_max_RH = 100;
        // The nested ternaries clamp into [-50, 50]: 55 becomes 50 and -60 becomes -50. A NaN
        // input fails both comparisons and passes through unchanged.
        double ta = airTempC < t_min_air ? t_min_air : (airTempC > t_max_air ? t_max_air : airTempC);
        // Humidity is clamped to [5, 100] %, so 0 % is evaluated as 5 % and 120 % as 100 %.
        double rh = relHumidityPct < t_min_RH ? t_min_RH : (relHumidityPct > t_max_RH ? t_max_RH : relHumidityPct);
        airTempClampedC = ta;
        // The clamped values are used rather than the raw arguments, so the returned pressure
        // matches the returned air temperature.
        vapourPressure = VapourPressure(ta, rh);
    }

    /// <summary>
    /// Precondition: airTempClampedC must already lie in [-50, 50], and vapourPressure should come
    /// from PrecomputeHourlyBounds. The air temperature is not clamped again here, so a raw value
    /// would reach the polynomial unchecked.
    /// </summary>
    public static double CalcCorrectBoundsWithPa(double airTempClampedC, double vapourPressure, double windSpeed, double meanRadiantTempC)
    {
        // The radiant and wind limits sit here rather than in PrecomputeHourlyBounds because they
        // change per probe, while the air and humidity limits change only per hour.
        const double t_min_rad_ta = -30, t_max_rad_ta = 70, v_min = 0.5, v_max_10 = 17.0;
        double ta = airTempClampedC;
        // The radiant bound applies to the difference from air temperature, not to the MRT itself.
        double delta = meanRadiantTempC - ta;
        // When the difference leaves [-30, 70], the MRT is replaced by the air temperature plus
        // the nearest bound. For example, ta = 30 with MRT = 110 gives a delta of 80, so tr
        // becomes 100. MRT = -10 gives a delta of -40, so tr becomes 0.
        double tr = delta < t_min_rad_ta ? ta + t_min_rad_ta : (delta > t_max_rad_ta ? ta + t_max_rad_ta : meanRadiantTempC);
        // Wind is clamped to [0.5, 17] m/s: a calm 0.2 becomes 0.5 and 20 becomes 17. A NaN wind
        // speed fails both tests and is passed on unchanged.
        double v = windSpeed > v_max_10 ? v_max_10 : (windSpeed < v_min ? v_min : windSpeed);
        return CalcWithPa(airTempClampedC, vapourPressure, v, tr);
    }

    /// <summary>
    /// Water vapour pressure (kPa) from air temperature (°C) and relative humidity (%).
    /// </summary>
    public static double VapourPressure(double airTempC, double relHumidityPct)
    {
        // The saturation formula works in kelvin.
        double ta = airTempC + 273.15;
        // The powers of the kelvin temperature are built once by repeated multiplication and
        // shared by the terms of the exponent.
        double ta2 = ta * ta;
        double ta3 = ta2 * ta;
        double ta4 = ta3 * ta;

        // The exponential gives a saturation pressure. The factor 1e-5 combines dividing the
        // percentage by 100 with a further 1/1000 scaling, so pSat already includes humidity
        // despite its name. For example, 50 % multiplies the exponential by 5e-4.
        double pSat = Math.Exp(
            2.7150305 * Math.Log(ta)
            - 2836.5744 / ta2
            - 6028.076559 / ta
            + 19.54263612
            - 0.02737830188 * ta
            + 1.6261698e-5 * ta2
            + 7.0229056e-10 * ta3
            - 1.8680009e-13 * ta4) * 1e-5 * relHumidityPct;

        // No limits are applied here. Callers that need bounded input clamp temperature and
        // humidity first, as PrecomputeHourlyBounds does.
        return pSat;
    }

    /// <summary>UTCI 6th-order polynomial.</summary>
    public static double CalcWithPa(double airTempC, double pa, double windSpeed, double meanRadiantTempC)
    {
        double ta = airTempC;
        double va = windSpeed;
        // The polynomial works on the radiant difference rather than on the MRT, which matches the
        // bound applied in CalcCorrectBoundsWithPa.
        double dt = meanRadiantTempC - ta;

        // Powers up to the sixth of each of the four variables are computed once, so the long sum
        // below needs only multiplications and additions.
        double ta2 = ta * ta;
        double ta3 = ta2 * ta;
        double ta4 = ta3 * ta;
        double ta5 = ta4 * ta;
        double ta6 = ta5 * ta;

        double va2 = va * va;
        double va3 = va2 * va;
        double va4 = va3 * va;
        double va5 = va4 * va;
        double va6 = va5 * va;

        double dt2 = dt * dt;
        double dt3 = dt2 * dt;
        double dt4 = dt3 * dt;
        double dt5 = dt4 * dt;
        double dt6 = dt5 * dt;

        double pa2 = pa * pa;
        double pa3 = pa2 * pa;
        double pa4 = pa3 * pa;
        double pa5 = pa4 * pa;
        double pa6 = pa5 * pa;

        // The sum starts with ta, so the remaining terms form the offset of UTCI from air
        // temperature. The terms are grouped by the power of pa and, within each group, by powers
        // of dt and va. With all four inputs at zero, every term except the constant vanishes and
        // the result is 0.607562052.
        return ta
            + 0.607562052
            + -0.0227712343 * ta
            + 8.06470249e-4 * ta2
            + -1.54271372e-4 * ta3
            + -3.24651735e-6 * ta4
            + 7.32602852e-8 * ta5
            + 1.35959073e-9 * ta6
            + -2.25836520 * va
            + 8.80326035e-2 * ta * va
            + 2.16844454e-3 * ta2 * va
            + -1.53347087e-5 * ta3 * va
            + -5.72983704e-7 * ta4 * va
            + -2.55090145e-9 * ta5 * va
            + -7.51269505e-1 * va2
            + -4.08350271e-3 * ta * va2
            + -5.21670675e-5 * ta2 * va2
            + 1.94544667e-6 * ta3 * va2
            + 1.14099531e-8 * ta4 * va2
            + 1.58137256e-1 * va3
            + -6.57263143e-5 * ta * va3
            + 2.22697524e-7 * ta2 * va3
            + -4.16117031e-8 * ta3 * va3
            + -1.27762753e-2 * va4
            + 9.66891875e-6 * ta * va4
            + 2.52785852e-9 * ta2 * va4
            + 4.56306672e-4 * va5
            + -1.74202546e-7 * ta * va5
            + -5.91491269e-6 * va6
            + 3.98374029e-1 * dt
            + 1.83945314e-4 * ta * dt
            + -1.73754510e-4 * ta2 * dt
            + -7.60781159e-7 * ta3 * dt
            + 3.77830287e-8 * ta4 * dt
            + 5.43079673e-10 * ta5 * dt
            + -2.00518269e-2 * va * dt
            + 8.92859837e-4 * ta * va * dt
            + 3.45433048e-6 * ta2 * va * dt
            + -3.77925774e-7 * ta3 * va * dt
            + -1.69699377e-9 * ta4 * va * dt
            + 1.69992415e-4 * va2 * dt
            + -4.99204314e-5 * ta * va2 * dt
            + 2.47417178e-7 * ta2 * va2 * dt
            + 1.07596466e-8 * ta3 * va2 * dt
            + 8.49242932e-5 * va3 * dt
            + 1.35191328e-6 * ta * va3 * dt
            + -6.21531254e-9 * ta2 * va3 * dt
            + -4.99410301e-6 * va4 * dt
            + -1.89489258e-8 * ta * va4 * dt
            + 8.15300114e-8 * va5 * dt
            + 7.55043090e-4 * dt2
            + -5.65095215e-5 * ta * dt2
            + -4.52166564e-7 * ta2 * dt2
            + 2.46688878e-8 * ta3 * dt2
            + 2.42674348e-10 * ta4 * dt2
            + 1.54547250e-4 * va * dt2
            + 5.24110970e-6 * ta * va * dt2
            + -8.75874982e-8 * ta2 * va * dt2
            + -1.50743064e-9 * ta3 * va * dt2
            + -1.56236307e-5 * va2 * dt2
            + -1.33895614e-7 * ta * va2 * dt2
            + 2.49709824e-9 * ta2 * va2 * dt2
            + 6.51711721e-7 * va3 * dt2
            + 1.94960053e-9 * ta * va3 * dt2
            + -1.00361113e-8 * va4 * dt2
            + -1.21206673e-5 * dt3
            + -2.18203660e-7 * ta * dt3
            + 7.51269482e-9 * ta2 * dt3
            + 9.79063848e-11 * ta3 * dt3
            + 1.25006734e-6 * va * dt3
            + -1.81584736e-9 * ta * va * dt3
            + -3.52197671e-10 * ta2 * va * dt3
            + -3.36514630e-8 * va2 * dt3
            + 1.35908359e-10 * ta * va2 * dt3
            + 4.17032620e-10 * va3 * dt3
            + -1.30369025e-9 * dt4
            + 4.13908461e-10 * ta * dt4
            + 9.22652254e-12 * ta2 * dt4
            + -5.08220384e-9 * va * dt4
            + -2.24730961e-11 * ta * va * dt4
            + 1.17139133e-10 * va2 * dt4
            + 6.62154879e-10 * dt5
            + 4.03863260e-13 * ta * dt5
            + 1.95087203e-12 * va * dt5
            + -4.73602469e-12 * dt6
            + 5.12733497 * pa
            + -3.12788561e-1 * ta * pa
            + -1.96701861e-2 * ta2 * pa
            + 9.99690870e-4 * ta3 * pa
            + 9.51738512e-6 * ta4 * pa
            + -4.66426341e-7 * ta5 * pa
            + 5.48050612e-1 * va * pa
            + -3.30552823e-3 * ta * va * pa
            + -1.64119440e-3 * ta2 * va * pa
            + -5.16670694e-6 * ta3 * va * pa
            + 9.52692432e-7 * ta4 * va * pa
            + -4.29223622e-2 * va2 * pa
            + 5.00845667e-3 * ta * va2 * pa
            + 1.00601257e-6 * ta2 * va2 * pa
            + -1.81748644e-6 * ta3 * va2 * pa
            + -1.25813502e-3 * va3 * pa
            + -1.79330391e-4 * ta * va3 * pa
            + 2.34994441e-6 * ta2 * va3 * pa
            + 1.29735808e-4 * va4 * pa
            + 1.29064870e-6 * ta * va4 * pa
            + -2.28558686e-6 * va5 * pa
            + -3.69476348e-2 * dt * pa
            + 1.62325322e-3 * ta * dt * pa
            + -3.14279680e-5 * ta2 * dt * pa
            + 2.59835559e-6 * ta3 * dt * pa
            + -4.77136523e-8 * ta4 * dt * pa
            + 8.64203390e-3 * va * dt * pa
            + -6.87405181e-4 * ta * va * dt * pa
            + -9.13863872e-6 * ta2 * va * dt * pa
            + 5.15916806e-7 * ta3 * va * dt * pa
            + -3.59217476e-5 * va2 * dt * pa
            + 3.28696511e-5 * ta * va2 * dt * pa
            + -7.10542454e-7 * ta2 * va2 * dt * pa
            + -1.24382300e-5 * va3 * dt * pa
            + -7.38584400e-9 * ta * va3 * dt * pa
            + 2.20609296e-7 * va4 * dt * pa
            + -7.32469180e-4 * dt2 * pa
            + -1.87381964e-5 * ta * dt2 * pa
            + 4.80925239e-6 * ta2 * dt2 * pa
            + -8.75492040e-8 * ta3 * dt2 * pa
            + 2.77862930e-5 * va * dt2 * pa
            + -5.06004592e-6 * ta * va * dt2 * pa
            + 1.14325367e-7 * ta2 * va * dt2 * pa
            + 2.53016723e-6 * va2 * dt2 * pa
            + -1.72857035e-8 * ta * va2 * dt2 * pa
            + -3.95079398e-8 * va3 * dt2 * pa
            + -3.59413173e-7 * dt3 * pa
            + 7.04388046e-7 * ta * dt3 * pa
            + -1.89309167e-8 * ta2 * dt3 * pa
            + -4.79768731e-7 * va * dt3 * pa
            + 7.96079978e-9 * ta * va * dt3 * pa
            + 1.62897058e-9 * va2 * dt3 * pa
            + 3.94367674e-8 * dt4 * pa
            + -1.18566247e-9 * ta * dt4 * pa
            + 3.34678041e-10 * va * dt4 * pa
            + -1.15606447e-10 * dt5 * pa
            + -2.80626406 * pa2
            + 5.48712484e-1 * ta * pa2
            + -3.99428410e-3 * ta2 * pa2
            + -9.54009191e-4 * ta3 * pa2
            + 1.93090978e-5 * ta4 * pa2
            + -3.08806365e-1 * va * pa2
            + 1.16952364e-2 * ta * va * pa2
            + 4.95271903e-4 * ta2 * va * pa2
            + -1.90710882e-5 * ta3 * va * pa2
            + 2.10787756e-3 * va2 * pa2
            + -6.98445738e-4 * ta * va2 * pa2
            + 2.30109073e-5 * ta2 * va2 * pa2
            + 4.17856590e-4 * va3 * pa2
            + -1.27043871e-5 * ta * va3 * pa2
            + -3.04620472e-6 * va4 * pa2
            + 5.14507424e-2 * dt * pa2
            + -4.32510997e-3 * ta * dt * pa2
            + 8.99281156e-5 * ta2 * dt * pa2
            + -7.14663943e-7 * ta3 * dt * pa2
            + -2.66016305e-4 * va * dt * pa2
            + 2.63789586e-4 * ta * va * dt * pa2
            + -7.01199003e-6 * ta2 * va * dt * pa2
            + -1.06823306e-4 * va2 * dt * pa2
            + 3.61341136e-6 * ta * va2 * dt * pa2
            + 2.29748967e-7 * va3 * dt * pa2
            + 3.04788893e-4 * dt2 * pa2
            + -6.42070836e-5 * ta * dt2 * pa2
            + 1.16257971e-6 * ta2 * dt2 * pa2
            + 7.68023384e-6 * va * dt2 * pa2
            + -5.47446896e-7 * ta * va * dt2 * pa2
            + -3.59937910e-8 * va2 * dt2 * pa2
            + -4.36497725e-6 * dt3 * pa2
            + 1.68737969e-7 * ta * dt3 * pa2
            + 2.67489271e-8 * va * dt3 * pa2
            + 3.23926897e-9 * dt4 * pa2
            + -3.53874123e-2 * pa3
            + -2.21201190e-1 * ta * pa3
            + 1.55126038e-2 * ta2 * pa3
            + -2.63917279e-4 * ta3 * pa3
            + 4.53433455e-2 * va * pa3
            + -4.32943862e-3 * ta * va * pa3
            + 1.45389826e-4 * ta2 * va * pa3
            + 2.17508610e-4 * va2 * pa3
            + -6.66724702e-5 * ta * va2 * pa3
            + 3.33217140e-5 * va3 * pa3
            + -2.26921615e-3 * dt * pa3
            + 3.80261982e-4 * ta * dt * pa3
            + -5.45314314e-9 * ta2 * dt * pa3
            + -7.96355448e-4 * va * dt * pa3
            + 2.53458034e-5 * ta * va * dt * pa3
            + -6.31223658e-6 * va2 * dt * pa3
            + 3.02122035e-4 * dt2 * pa3
            + -4.77403547e-6 * ta * dt2 * pa3
            + 1.73825715e-6 * va * dt2 * pa3
            + -4.09087898e-7 * dt3 * pa3
            + 6.14155345e-1 * pa4
            + -6.16755931e-2 * ta * pa4
            + 1.33374846e-3 * ta2 * pa4
            + 3.55375387e-3 * va * pa4
            + -5.13027851e-4 * ta * va * pa4
            + 1.02449757e-4 * va2 * pa4
            + -1.48526421e-3 * dt * pa4
            + -4.11469183e-5 * ta * dt * pa4
            + -6.80434415e-6 * va * dt * pa4
            + -9.77675906e-6 * dt2 * pa4
            + 8.82773108e-2 * pa5
            + -3.01859306e-3 * ta * pa5
            + 1.04452989e-3 * va * pa5
            + 2.47090539e-4 * dt * pa5
            + 1.48348065e-3 * pa6;
    }

    /// <summary>
    /// Thermal-stress category from -5 (extreme cold stress) to 4 (extreme heat stress). The
    /// thresholds are strict ("<"), so a value of exactly -40 falls into the next category up.
    /// </summary>
    public static int ThermalStressCategory(double utci) => utci switch
    {
        < -40 => -5,
        < -27 => -4,
        < -13 => -3,
        < 0 => -2,
        < 9 => -1,
        < 26 => 0,
        < 32 => 1,
        < 38 => 2,
        < 46 => 3,
        _ => 4,
    };

    /// <summary>
    /// Reverses ThermalStressCategory's numbering: for example, ThermalStressCategory(26) returns
    /// 1, which is named moderate heat stress. The discard arm covers 4 and also any value outside
    /// -5..4, so an unexpected category such as -6 or 10 is reported as extreme heat stress.
    /// </summary>
    public static string CategoryName(int category) => category switch
    {
        -5 => "extreme cold stress",
        -4 => "very strong cold stress",
        -3 => "strong cold stress",
        -2 => "moderate cold stress",
        -1 => "slight cold stress",
        0 => "no thermal stress",
        1 => "moderate heat stress",
        2 => "strong heat stress",
        3 => "very strong heat stress",
        _ => "extreme heat stress",
    };
}
