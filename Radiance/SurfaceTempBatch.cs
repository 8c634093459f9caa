using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Radiance
{
    /// <summary>
    /// Computes the annual surface-temperature matrix for many points at once,
    /// reusing work across points that share an orientation.
    ///
    /// Points are grouped by (tilt, azimuth), and within each group by their
    /// distinct sky view factors. The batch picks whichever of three strategies
    /// the solve counts make cheapest — a direct solve per distinct view, a basis
    /// per orientation, or one global basis shared by every orientation.
    /// </summary>
    public static class SurfaceTempBatch
    {
        /// <summary>Fixed cost of the global basis, in solves.</summary>
        private const int GlobalBasisSolves = 4;

        /// <summary>
        /// Most solves an orientation costs once it uses a basis, however many
        /// distinct views it serves.
        /// </summary>
        private const int OrientationBasisSolves = 3;

        /// <summary>How the batch got there — chosen once the point count is known.</summary>
        private enum Strategy { Direct, OrientationBasis, SharedBasis }

        /// <summary>
        /// The work a batch is about to do, worked out once so the solve count
        /// reported and the choice made cannot use different arithmetic.
        /// </summary>
        private sealed class SolvePlan
        {
            /// <summary>
            /// The group keys; Groups and SkyViews are keyed by the same tuples, so every lookup by
            /// an orientation hits.
            /// </summary>
            public (double, double)[] Orientations;
            public Dictionary<(double, double), List<int>> Groups;
            public Dictionary<(double, double), HashSet<double>> SkyViews;
            public Strategy Strategy;
            public int SolveCount;
        }

        /// <summary>
        /// Annual surface temperature for every point, keyed by point index in
        /// position with the inputs.
        ///
        /// skyViewPerPoint carries one view factor per point, NaN where it could
        /// not be computed; null leaves every point at the solver's default.
        /// Points that share an orientation but not a view factor are solved
        /// separately, grouped by their distinct values.
        ///
        /// Orientations are solved in parallel; each writes only its own points'
        /// results.
        /// </summary>
        public static double[][] ComputeAnnual(
            MetaFOAM.Weather weather,
            IReadOnlyList<double> tilts,
            IReadOnlyList<double> azimuths,
            SurfaceTempAssembly assembly,
            double tInternal,
            IReadOnlyList<double> skyViewPerPoint = null)
        {
            if (weather == null) throw new ArgumentNullException(nameof(weather));
            if (tilts == null) throw new ArgumentNullException(nameof(tilts));
            if (azimuths == null) throw new ArgumentNullException(nameof(azimuths));
            if (azimuths.Count != tilts.Count)
                throw new ArgumentException("One azimuth per tilt is required.", nameof(azimuths));
            if (skyViewPerPoint != null && skyViewPerPoint.Count != tilts.Count)
                throw new ArgumentException("One sky view factor per point is required.", nameof(skyViewPerPoint));

            // Sizes each constant sky-view series to the climate file's hour count.
            int hours = weather.DryBulbTemp.Length;
            // Every index belongs to exactly one orientation group and matches exactly one of its
            // views, so every slot is written.
            var results = new double[tilts.Count][];

            SolvePlan plan = PlanSolves(tilts, azimuths, skyViewPerPoint);
            (double, double)[] orientations = plan.Orientations;
            Dictionary<(double, double), List<int>> groups = plan.Groups;
            Dictionary<(double, double), HashSet<double>> skyViews = plan.SkyViews;

            // One basis across every orientation — only when that is the
            // cheapest strategy.
            SurfaceTempGlobalBasis global = plan.Strategy == Strategy.SharedBasis
                ? SurfaceTempSolver.BuildGlobalBasis(weather, assembly, tInternal)
                : null;

            // Groups are disjoint, so no two iterations write the same results slot and no lock is
            // needed.
            Parallel.For(0, orientations.Length, k =>
            {
                (double tilt, double azimuth) = orientations[k];
                List<int> members = groups[(tilt, azimuth)];
                HashSet<double> views = skyViews[(tilt, azimuth)];

                // Several view factors on this orientation and a basis strategy
                // chosen: build the orientation once and read each point's view
                // factor from it.
                if (views.Count > 1 && plan.Strategy != Strategy.Direct)
                {
                    SurfaceTempOrientation surface = SurfaceTempSolver.BuildOrientation(
                        weather, tilt, azimuth, assembly, tInternal, global);
                    foreach (int i in members) results[i] = surface.ForSkyView(skyViewPerPoint?[i]);
                    return;
                }

                // Otherwise one direct solve per distinct view factor, shared by
                // every point on this orientation that has it.
                foreach (double view in views)
                {
                    // NaN means the factor could not be computed, so no series is passed and the
                    // solver uses its default.
                    ConstantSeries skyView = double.IsNaN(view) ? null : new ConstantSeries(view, hours);
                    double[] annual = SurfaceTempSolver.ComputeAnnual(
                        weather, tilt, azimuth, assembly, tInternal, skyView);
                    foreach (int i in members)
                    {
                        // Equals rather than == because NaN == NaN is false; Equals treats NaN as
                        // equal, matching how the HashSet grouped it.
                        double pointView = skyViewPerPoint?[i] ?? double.NaN;
                        // Points with the same view share one array instance, not copies.
                        if (pointView.Equals(view))
                            results[i] = annual;
                    }
                }
            });

            return results;
        }

        /// <summary>
        /// The number of solves the chosen strategy costs for the same inputs
        /// as ComputeAnnual. Exposed for tests of the batching arithmetic.
        /// </summary>
        public static int PlannedSolveCount(
            IReadOnlyList<double> tilts,
            IReadOnlyList<double> azimuths,
            IReadOnlyList<double> skyViewPerPoint = null)
            => PlanSolves(tilts, azimuths, skyViewPerPoint).SolveCount;

        private static SolvePlan PlanSolves(
            IReadOnlyList<double> tilts,
            IReadOnlyList<double> azimuths,
            IReadOnlyList<double> skyViewPerPoint)
        {
            var groups = GroupByOrientation(tilts, azimuths);
            var skyViews = groups.ToDictionary(
                g => g.Key, g => DistinctSkyViews(g.Value, skyViewPerPoint));

            // What each strategy costs: one solve per distinct view; at most
            // OrientationBasisSolves per orientation; or the global basis plus
            // one per orientation.
            int[] viewCounts = skyViews.Values.Select(v => v.Count).ToArray();
            // Example: two orientations with 5 and 1 distinct views give direct 6, per-orientation
            // min(5,3)+min(1,3) = 4, shared 4+2 = 6, so OrientationBasis wins.
            int direct = viewCounts.Sum();
            int perOrientation = viewCounts.Sum(n => Math.Min(n, OrientationBasisSolves));
            int shared = GlobalBasisSolves + viewCounts.Length;

            int best = Math.Min(direct, Math.Min(perOrientation, shared));
            // Ties go to Direct, then OrientationBasis. One orientation with one view costs direct
            // 1, per-orientation 1, shared 5, so Direct.
            Strategy strategy = best == direct
                ? Strategy.Direct
                : best == perOrientation ? Strategy.OrientationBasis : Strategy.SharedBasis;

            return new SolvePlan
            {
                Orientations = groups.Keys.ToArray(),
                Groups = groups,
                SkyViews = skyViews,
                Strategy = strategy,
                SolveCount = best,
            };
        }

        /// <summary>Tilt and azimuth groups for each orientation, with their indices.</summary>
        private static Dictionary<(double, double), List<int>> GroupByOrientation(
            IReadOnlyList<double> tilts, IReadOnlyList<double> azimuths)
        {
            // tilts.Count is an upper bound on the number of orientations.
            var groups = new Dictionary<(double, double), List<int>>(tilts.Count);
            for (int i = 0; i < tilts.Count; i++)
            {
                // Exact double equality, so 90 and 90.0000001 are separate orientations.
                var key = (tilts[i], azimuths[i]);
                if (!groups.TryGetValue(key, out var members))
                    groups[key] = members = new List<int>();
                members.Add(i);
            }
            return groups;
        }

        /// <summary>Distinct sky view factors among one orientation's members; NaN counts once.</summary>
        private static HashSet<double> DistinctSkyViews(
            List<int> members, IReadOnlyList<double> skyViewPerPoint)
        {
            var views = new HashSet<double>();
            foreach (int i in members)
                views.Add(skyViewPerPoint != null ? skyViewPerPoint[i] : double.NaN);
            return views;
        }
    }

    /// <summary>
    /// A read-only series that holds one value — a sky view factor constant across
    /// the climate file, without materialising 8,760 copies of it.
    /// </summary>
    internal sealed class ConstantSeries : IReadOnlyList<double>
    {
        private readonly double _value;

        public ConstantSeries(double value, int count)
        {
            _value = value;
            Count = count;
        }

        public int Count { get; }

        /// <summary>
        /// Every index returns the same value; Count matters only to enumeration and to callers
        /// that read it.
        /// </summary>
        public double this[int index] => _value;

        public IEnumerator<double> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return _value;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => GetEnumerator();
    }
}
