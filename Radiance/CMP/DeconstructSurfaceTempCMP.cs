/*
 * Reduces a SurfaceTemp Result to per-point mean, min and max temperatures over a chosen set of
 * hours, and emits raw hourly values as a tree only when an hour list is given. Solve unwraps and
 * checks the input, turns 1-based HOY values into clamped 0-based hour indices, and passes them to
 * SurfaceTempStatistics.PerPoint and SurfaceTempResultTree.SelectHourBranches. The outputs are
 * kept in instance fields keyed on the Result object's identity and a hash of the index list, so a
 * re-solve with the same inputs reuses them. Only the first data iteration produces output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GUI;

namespace Radiance.CMP
{
    /// <summary>
    /// Per-point statistics (mean, min, max) from a SurfaceTemp Result, reduced over the
    /// selected hours. Raw hourly values are only put on the canvas for an explicit HOY list.
    /// </summary>
    public class DeconstructSurfaceTempCMP : GH_BeautifulComponent
    {
        /// <summary>
        /// Upper bound for the HOY check; the clamp in Solve also uses the Result's own hour count,
        /// so a HOY within 8760 but past the last stored hour is still flagged.
        /// </summary>
        private const int HoursPerYear = 8760;

        /// <summary>
        /// Threshold on requested hours times points; 500 hours by 5000 points gives 2,500,000 and
        /// triggers the remark, but output is still produced.
        /// </summary>
        private const long LargeRequestRemark = 2_000_000L;

        // Statistics are O(hours * points), so they are cached against the incoming Result and the selection
        // rather than recomputed on every downstream re-solve.
        private SurfaceTempResult? _cachedFor;
        /// <summary>
        /// Hash of the requested index list; with HOY unconnected the list is empty, so the key is
        /// the hash of a zero-length list.
        /// </summary>
        private long _cachedSelection;
        private double[]? _cachedMean, _cachedMin, _cachedMax;
        /// <summary>
        /// One array per requested HOY, each holding every point's value; an empty array when HOY
        /// is unconnected, which leaves the tree output empty.
        /// </summary>
        private GH_Number[][]? _cachedBranches;

        public DeconstructSurfaceTempCMP()
            : base("Deconstruct SurfaceTemp", "DeSurfaceTemp",
                "Per-point statistics (and optionally the raw hours) from a SurfaceTemp Result, " +
                "without putting the full 8760-hour year on the canvas.",
                "Eddy3D", "12 | MRT · SurfaceTemp")
        {
        }

        public override Guid ComponentGuid => new Guid("3E5F7A92-4B6C-4D8E-AF20-1B3C4D5E6F72");

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => Eddy3DIcons.For(Name) ?? Eddy3DIcons.For("SurfaceTemp");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Result", "R",
                "Result output of the SurfaceTemp component.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter("HOY", "HOY",
                "Hour(s) of year (1-8760) to restrict to. Leave unconnected for the whole year. " +
                "The statistics are reduced over exactly these hours, so a July-afternoon list " +
                "gives the July-afternoon mean — no re-solve needed.",
                GH_ParamAccess.list);
            // Optional so an unconnected HOY still lets Solve run and select the whole year.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Mean", "Avg",
                "Mean surface temperature (°C) per analysis point over the selected hours — the " +
                "annual average when HOY is unconnected. One value per point, in the SurfaceTemp " +
                "component's point order.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Min", "Min",
                "Lowest surface temperature (°C) per analysis point over the selected hours.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Max", "Max",
                "Highest surface temperature (°C) per analysis point over the selected hours.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("SurfaceTemp", "SurfaceTemp",
                "Surface temperature (°C) at each selected hour — one branch per HOY, each holding " +
                "every point's value {hoy}(point count). Populated ONLY when HOY is connected; with " +
                "HOY unconnected this would be the entire year, which is the tree this component " +
                "exists to avoid. Note that a large HOY list is inherently expensive: every value " +
                "asked for here becomes an object on the canvas.",
                GH_ParamAccess.tree);
        }

        protected override void Solve(IGH_DataAccess da)
        {
            // Only the first Result is solved; further iterations just warn once.
            if (da.Iteration > 0)
            {
                // The warning is added only on iteration 1, so it appears once however many extra
                // items arrive.
                if (da.Iteration == 1)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "More than one Result arrived, so Grasshopper is running this component " +
                        "once per item. Connect a single SurfaceTemp Result, or graft deliberately.");
                return;
            }

            object? raw = null;
            if (!da.GetData(0, ref raw) || raw == null) return;

            // A generic parameter can hand over the Result wrapped in GH_ObjectWrapper, so it is
            // unwrapped before the type test.
            if (raw is GH_ObjectWrapper wrapper) raw = wrapper.Value;

            if (raw is not SurfaceTempResult result)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Input is not a SurfaceTemp Result (got {raw.GetType().Name}). Connect the Result " +
                    "output of the SurfaceTemp component.");
                return;
            }

            // Returning here also keeps lastIndex below from becoming -1.
            if (result.PointCount == 0 || result.HourCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Result is empty.");
                return;
            }

            // ---- HOY ----
            var requested = new List<int>();
            // The return value is not checked; an unconnected HOY leaves the list empty, which
            // means whole year.
            da.GetDataList(1, requested);

            int lastIndex = result.HourCount - 1;
            var hourIndices = new int[requested.Count];
            bool clamped = false;
            for (int i = 0; i < requested.Count; i++)
            {
                int hoy = requested[i];
                if (hoy < 1 || hoy > HoursPerYear || hoy - 1 > lastIndex) clamped = true;
                // Clamps into 0..lastIndex, keeping order and duplicates: HOY 0 gives index 0, and
                // HOY 5000 against 4000 stored hours gives 3999.
                hourIndices[i] = Math.Max(0, Math.Min(lastIndex, hoy - 1));
            }
            if (clamped)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"HOY must be 1-{result.HourCount}; clamping.");

            bool restricted = hourIndices.Length > 0;
            // hourIndices stays empty in the unrestricted case, so the key, branches and size
            // remark below all see zero hours.
            int[] hours = restricted ? hourIndices : result.AllHourIndices();

            var key = SelectionKey(hourIndices);
            // ReferenceEquals means a new Result object from upstream invalidates the cache even
            // if its contents match; the null check covers the first run.
            if (!ReferenceEquals(_cachedFor, result) || _cachedSelection != key || _cachedMean == null)
            {
                var (mean, min, max) = SurfaceTempStatistics.PerPoint(result.AnnualByPoint, hours);
                _cachedMean = mean; _cachedMin = min; _cachedMax = max;

                _cachedBranches = restricted ? BuildBranches(result, hourIndices) : Array.Empty<GH_Number[]>();
                _cachedFor = result; _cachedSelection = key;
            }

            da.SetDataList(0, _cachedMean!);
            da.SetDataList(1, _cachedMin!);
            da.SetDataList(2, _cachedMax!);

            // The tree is rebuilt each solve from the cached arrays; path i is the position in the
            // HOY list, not the HOY value, so repeated hours get separate branches.
            var tree = new DataTree<GH_Number>();
            for (int i = 0; i < _cachedBranches!.Length; i++)
                tree.AddRange(_cachedBranches[i], new GH_Path(i));
            da.SetDataTree(3, tree);

            string span = restricted ? $"{hourIndices.Length} h" : "annual";
            // For example "1200 pts · 24 h", or "1200 pts · annual" with HOY unconnected.
            Message = $"{result.PointCount} pts · {span}";

            // The long cast keeps large products from overflowing int; an unrestricted run gives 0
            // and never triggers the remark.
            long explosion = (long)hourIndices.Length * result.PointCount;
            if (explosion > LargeRequestRemark)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"HOY asks for {hourIndices.Length} hours x {result.PointCount} points = " +
                    $"{explosion:N0} values on the canvas. That is the slow part, not the solve. " +
                    $"Narrow HOY, or use Mean/Min/Max, which read the same hours without materializing them.");
            }
        }

        // One branch per HOY, in the order requested, each holding every point's value.
        private static GH_Number[][] BuildBranches(SurfaceTempResult result, int[] hourIndices) =>
            SurfaceTempResultTree.SelectHourBranches(result.AnnualByPoint, hourIndices, v => new GH_Number(v));

        // FNV-1a hash of a HOY list, used as the cache key for the selection.
        private static long SelectionKey(int[] hourIndices)
        {
            // Standard 64-bit FNV-1a offset basis and prime; the length is mixed in first, then
            // each index in order, so reordering the list changes the key.
            ulong h = 14695981039346656037UL;
            h ^= (ulong)hourIndices.Length; h *= 1099511628211UL;
            foreach (int i in hourIndices) { h ^= (ulong)i; h *= 1099511628211UL; }
            // Reinterpreted as long only so it fits the _cachedSelection field.
            return (long)h;
        }
    }
}
