/*
 * Turns one MRT result into per-probe mean, minimum and maximum over a chosen set of hours. When
 * hours are named, it also returns one branch of raw values per named hour. Solve checks the
 * single Result input, converts the 1-based HOY list into clamped 0-based hour indices, and then
 * either reuses or recomputes the statistics and branches held in the cache fields. The cache is
 * keyed by the identity of the result object together with a SelectionKey hash of the indices, so
 * solving again with the same result and hours skips the reduction. Points are rebuilt on every
 * solve; statistics and branches are not.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using MetaFOAM;
using GUI;
using Rhino.Geometry;

namespace Radiance.CMP;

/// <summary>
/// Unpack an MRT solve without carrying the whole year: per-probe statistics
/// over the selected hours, and the raw values only for explicitly requested
/// hours of year.
/// </summary>
public class DeconstructMrtCMP : GH_BeautifulComponent
{
    /// <summary>
    /// Upper bound of a valid HOY; it is used only in the range check, alongside the result's own
    /// HourCount.
    /// </summary>
    private const int HoursPerYear = 8760;
    /// <summary>
    /// Threshold on hours × probes, not on hours alone; above it a remark points out that the MRT
    /// tree is the costly output.
    /// </summary>
    private const long LargeRequestRemark = 2_000_000;

    // Statistics cached per (result, selection).
    private MrtResult _cachedFor;
    /// <summary>
    /// Hash from SelectionKey; its default of 0 on a new instance does no harm because the null
    /// check on _cachedMean forces the first computation.
    /// </summary>
    private long _cachedSelection;
    private double[] _cachedMean, _cachedMin, _cachedMax;
    /// <summary>
    /// One array per selected hour, in HOY list order; empty when HOY is unconnected, so output 4
    /// is then an empty tree.
    /// </summary>
    private GH_Number[][] _cachedBranches;

    public DeconstructMrtCMP() : base("Deconstruct MRT", "DeMRT",
        "Per-probe statistics (and optionally the raw hours) from an MRT Result, " +
        "without putting the full 8760-hour year on the canvas.",
        "Eddy3D", "11 | MRT · Radiation") { }

    public override Guid ComponentGuid => new("6B2D8E14-7C3A-4F59-9D06-2A4B5C6D7E83");

    public override GH_Exposure Exposure => GH_Exposure.tertiary;
    protected override Bitmap Icon => Eddy3DIcons.For(Name) ?? Eddy3DIcons.For("MRT");

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter(
            "Result", "R",
            "Result output of the MRT component.", GH_ParamAccess.item);

        pManager.AddIntegerParameter(
            "HOY", "HOY",
            "Hour(s) of year (1-8760) to restrict to. Leave unconnected for the " +
            "whole year. The statistics are reduced over exactly these hours, so a " +
            "July-afternoon list gives the July-afternoon mean — no re-solve needed.",
            GH_ParamAccess.list);
        pManager[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddPointParameter(
            "Points", "P",
            "Probe positions, in the MRT component's probe order — the same order " +
            "every list and branch below uses, so any of them can colour a mesh " +
            "directly.", GH_ParamAccess.list);
        pManager.AddNumberParameter(
            "Mean", "Avg",
            "Mean radiant temperature (°C) per probe over the selected hours — the " +
            "annual average when HOY is unconnected.", GH_ParamAccess.list);
        pManager.AddNumberParameter(
            "Min", "Min",
            "Lowest mean radiant temperature (°C) per probe over the selected hours.",
            GH_ParamAccess.list);
        pManager.AddNumberParameter(
            "Max", "Max",
            "Highest mean radiant temperature (°C) per probe over the selected hours.",
            GH_ParamAccess.list);
        pManager.AddNumberParameter(
            "MRT", "M",
            "Mean radiant temperature (°C) at each selected hour — one branch per " +
            "HOY, each holding every probe's value {hoy}(probe count). Populated ONLY " +
            "when HOY is connected; with HOY unconnected this would be the entire year, " +
            "which is the tree this component exists to avoid. Note that a large HOY " +
            "list is inherently expensive: every value asked for here becomes an " +
            "object on the canvas.", GH_ParamAccess.tree);
    }

    protected override void Solve(IGH_DataAccess da)
    {
        // Refuse stream/graft loudly rather than silently answering for one item only.
        if (da.Iteration > 0)
        {
            // Iteration 1 is the second item, so warning only there adds the message once rather
            // than once per extra item, while every later iteration still returns with nothing
            // set.
            if (da.Iteration == 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "More than one Result arrived, so Grasshopper is running this " +
                    "component once per item. Connect a single MRT Result, or graft " +
                    "deliberately.");
            }
            return;
        }

        object gooValue = null;
        if (!da.GetData(0, ref gooValue) || gooValue == null)
        {
            return;
        }

        // Generic inputs may arrive wrapped; unwrapping lets the type test below see the MrtResult
        // itself.
        if (gooValue is GH_ObjectWrapper wrapper)
        {
            gooValue = wrapper.Value;
        }

        if (gooValue is not MrtResult result)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"Input is not an MRT Result (got {gooValue.GetType().Name}). " +
                "Connect the Result output of the MRT component.");
            return;
        }

        if (result.ProbeCount == 0 || result.HourCount == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Result is empty.");
            return;
        }

        var hoyInput = new List<int>();
        da.GetDataList(1, hoyInput);

        // Valid 0-based indices are 0 to HourCount-1, so a result shorter than a year narrows the
        // accepted HOY range.
        int maxIndex = result.HourCount - 1;
        var hourIndices = new int[hoyInput.Count];
        bool clamped = false;
        for (int i = 0; i < hoyInput.Count; i++)
        {
            int hoy = hoyInput[i];
            if (hoy < 1 || hoy > HoursPerYear || hoy - 1 > maxIndex)
            {
                clamped = true;
            }
            // Converts to 0-based and clamps rather than drops, so every HOY keeps its place: with
            // HourCount 8760, HOY 0 becomes index 0 and HOY 9000 becomes 8759, and both raise the
            // error below while the solve continues.
            hourIndices[i] = Math.Max(0, Math.Min(maxIndex, hoy - 1));
        }

        if (clamped)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"HOY must be 1-{result.HourCount}; clamping.");
        }

        bool selected = hourIndices.Length > 0;
        // An empty HOY list means the whole year: statistics run over every index, but no raw
        // branches are built.
        int[] statHours = selected ? hourIndices : result.AllHourIndices();

        long selectionKey = SelectionKey(hourIndices);
        // Reference equality, not value equality: a new result object always recomputes, even if
        // its numbers match the cached one.
        if (!ReferenceEquals(_cachedFor, result) || _cachedSelection != selectionKey ||
            _cachedMean == null)
        {
            (double[] mean, double[] min, double[] max) =
                AnnualStatistics.PerLocation(result.AnnualByProbe, statHours);

            _cachedMean = mean;
            _cachedMin = min;
            _cachedMax = max;
            _cachedBranches = selected
                ? AnnualHourTree.SelectHourBranches(result.AnnualByProbe, hourIndices,
                    v => new GH_Number(v))
                : Array.Empty<GH_Number[]>();
            _cachedFor = result;
            _cachedSelection = selectionKey;
        }

        var points = new List<Point3d>(result.ProbeCount);
        foreach (Vec3 p in result.Points)
        {
            points.Add(new Point3d(p.X, p.Y, p.Z));
        }

        da.SetDataList(0, points);
        da.SetDataList(1, _cachedMean);
        da.SetDataList(2, _cachedMin);
        da.SetDataList(3, _cachedMax);

        var mrtTree = new DataTree<GH_Number>();
        // Branch paths are positions in the HOY list, not the hours themselves: HOY [4000, 12]
        // yields {0} for hour 4000 and {1} for hour 12.
        for (int h = 0; h < _cachedBranches.Length; h++)
        {
            mrtTree.AddRange(_cachedBranches[h], new GH_Path(h));
        }
        da.SetDataTree(4, mrtTree);

        string scope = selected ? $"{hourIndices.Length} h" : "annual";
        Message = $"{result.ProbeCount} probes · {scope}";

        // Widened to long before multiplying so a long list times many probes cannot overflow int;
        // 100 hours × 30,000 probes = 3,000,000, above the threshold, gives the remark. With HOY
        // unconnected this is 0.
        long requested = (long)hourIndices.Length * result.ProbeCount;
        if (requested > LargeRequestRemark)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                $"HOY asks for {hourIndices.Length} hours x {result.ProbeCount} probes = " +
                $"{requested:N0} values on the canvas. That is the slow part, not the solve. " +
                "Narrow HOY, or use Mean/Min/Max, which read the same hours without " +
                "materializing them.");
        }
    }

    /// <summary>
    /// FNV-1a over the selected indices — an equality key for the statistics
    /// cache, not a security boundary. An empty selection and "the whole year"
    /// share one entry; that is the same answer, so it is the same key.
    /// </summary>
    private static long SelectionKey(int[] hourIndices)
    {
        // The multiplications are meant to wrap around, so overflow checking is switched off here.
        unchecked
        {
            // 64-bit FNV offset basis; 1099511628211 below is the matching FNV prime.
            ulong hash = 14695981039346656037UL;
            // The length is mixed in before the elements, so the key depends on count as well as
            // content, and every empty list hashes to the same value.
            hash ^= (ulong)hourIndices.Length;
            hash *= 1099511628211UL;
            foreach (int i in hourIndices)
            {
                // Indices are clamped to 0 or more before they reach here, so the uint cast keeps
                // the value.
                hash ^= (uint)i;
                hash *= 1099511628211UL;
            }
            return (long)hash;
        }
    }
}
