using System;
using System.Linq;

namespace Radiance
{
    /// <summary>
    /// Per-location mean/min/max reductions of one metric over an hour subset of the annual matrix.
    /// Each location is visited exactly once, hour indices are walked in selection order, and the
    /// statistics accumulate in double precision from the (widened) sample values. When the subset is
    /// the whole year in order the hour indices collapse to an identity map.
    /// </summary>
    public static class AnnualStatistics
    {
        /// <summary>Subset reductions are serial below this work count (locations × selected hours).</summary>
        private const long ParallelThreshold = 200000L;

        /// <summary>Per-location mean/min/max of a <c>double</c> metric over the selected hours.</summary>
        public static (double[] mean, double[] min, double[] max) PerLocation(double[][] annual, int[] hourIndices)
            => Reduce(annual, hourIndices, static (series, hours, identity) =>
            {
                double sum = 0.0;
                double lo = double.PositiveInfinity;
                double hi = double.NegativeInfinity;
                for (int h = 0; h < hours.Length; h++)
                {
                    double v = series[identity ? h : hours[h]];
                    sum += v;
                    lo = Math.Min(lo, v);
                    hi = Math.Max(hi, v);
                }
                // A NaN sample makes the mean, min and max of that location NaN. Math.Min and
                // Math.Max propagate NaN.
                return (sum / hours.Length, lo, hi);
            });

        /// <summary>Per-location mean/min/max of a <c>float</c> metric, widened to double.</summary>
        public static (double[] mean, double[] min, double[] max) PerLocation(float[][] annual, int[] hourIndices)
            => Reduce(annual, hourIndices, static (series, hours, identity) =>
            {
                double sum = 0.0;
                double lo = double.PositiveInfinity;
                double hi = double.NegativeInfinity;
                for (int h = 0; h < hours.Length; h++)
                {
                    double v = series[identity ? h : hours[h]];
                    sum += v;
                    lo = Math.Min(lo, v);
                    hi = Math.Max(hi, v);
                }
                return (sum / hours.Length, lo, hi);
            });

        private static (double[] mean, double[] min, double[] max) Reduce<TValue>(
            TValue[][] annual,
            int[] hourIndices,
            Func<TValue[], int[], bool, (double mean, double min, double max)> reduceRow)
        {
            if (annual == null) throw new ArgumentNullException(nameof(annual));
            if (hourIndices == null) throw new ArgumentNullException(nameof(hourIndices));

            int nLoc = annual.Length;
            var mean = new double[nLoc];
            var min = new double[nLoc];
            var max = new double[nLoc];

            // An empty hour selection gives NaN statistics instead of dividing by zero.
            if (hourIndices.Length == 0)
            {
                Array.Fill(mean, double.NaN);
                Array.Fill(min, double.NaN);
                Array.Fill(max, double.NaN);
                return (mean, min, max);
            }

            // Identity holds when hour i is index i, for example {0, 1, 2}. The rows are then read
            // directly and the index lookup is skipped.
            bool identity = IsIdentity(hourIndices);

            // Each location row is visited exactly once by exactly one worker that writes only
            // its own output slot, so no shared output or synchronization is needed.
            if ((long)nLoc * hourIndices.Length >= ParallelThreshold)
            {
                System.Threading.Tasks.Parallel.For(0, nLoc, p =>
                {
                    (double m, double lo, double hi) = reduceRow(annual[p], hourIndices, identity);
                    mean[p] = m;
                    min[p] = lo;
                    max[p] = hi;
                });
            }
            else
            {
                for (int p = 0; p < nLoc; p++)
                {
                    (double m, double lo, double hi) = reduceRow(annual[p], hourIndices, identity);
                    mean[p] = m;
                    min[p] = lo;
                    max[p] = hi;
                }
            }

            return (mean, min, max);
        }

        private static bool IsIdentity(int[] hourIndices)
        {
            for (int h = 0; h < hourIndices.Length; h++)
            {
                if (hourIndices[h] != h)
                    return false;
            }
            return true;
        }
    }
}
