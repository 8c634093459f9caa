/*
 * Computes hourly UTCI for each probe from mean radiant temperature, wind, air temperature and
 * relative humidity, inside a Grasshopper component. SolveInstance reads the inputs and sends a
 * single short MRT branch to SolveSpatialSnapshot. Any other MRT input is wrapped in an MrtField,
 * which reads either an MrtResult or a tree in either orientation. Per-hour temperature bounds and
 * vapour pressure are computed once, then probes are solved in parallel. Each probe takes its wind
 * from an AnnualWindField, a numeric tree through GetNumericWind, or a calm 0.5 m/s. The UTCI
 * tree, comfort-hour counts and comfort percentages go to the three outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using MetaFOAM;
using GUI;

namespace Radiance.CMP
{
    /// <summary>
    /// UTCI (Simulation): computes per-hour UTCI for every probe from an MRT result or tree,
    /// wind speed data and annual hourly weather. MRT may be given as {probe}(hours) or
    /// {hour}(probes); the latter is converted internally when the shape is unambiguous.
    /// Output: UTCI tree, {hour}(probes) by default, plus comfort hours and percentage per probe.
    /// </summary>
    public class UtciCMP : GH_BeautifulComponent
    {
        /// <summary>
        /// A full year is used in two places: weather at least this long rules out the snapshot
        /// path, and a shorter series raises a remark.
        /// </summary>
        private const int HoursPerYear = 8760;

        public UtciCMP() : base("UTCI (Simulation)", "UTCIsim",
              "Compute annual per-probe UTCI from simulation outputs: MRT and wind-speed data trees, plus air temperature "
            + "and relative humidity. For a weather-only calculator, use \"UTCI (Weather)\".",
            "Eddy3D", "13 | Comfort")
        {
        }

        public override Guid ComponentGuid => new Guid("A7B3D4E5-8F91-4C62-BD73-5E6F7A8B9C01");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // A project-wide icon for this component name takes priority, with the embedded
                // resource bytes as the fallback.
                if (GUI.Eddy3DIcons.For(Name) is Bitmap eddy3dIcon) return eddy3dIcon;
                var bytes = Properties.Resources.Eddy_calUTCI;
                if (bytes is null) return null;
                // The bitmap reads from the stream for its whole life, so the stream stays open.
                var ms = new System.IO.MemoryStream(bytes);
                return new System.Drawing.Bitmap(ms);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("MRT", "M",
                "The MRT component's Result (preferred), or a DataTree of annual MRT values — {probe}(8760) or {hour}(probes), both accepted.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Wind Speed", "V",
                "Wind speed as an AnnualWindField, one spatial list (one value per probe, held for all hours), or a {probe}(hours) / {hour}(probes) tree. Pedestrian-height speeds are lifted to the 10 m UTCI reference. Defaults to calm (0.5 m/s) when unconnected.", GH_ParamAccess.tree);
            // When wind is left unconnected, SolveInstance finds no first item and uses 0.5 m/s
            // without any profile scaling.
            pManager[1].Optional = true;
            pManager.AddNumberParameter("Air Temperature", "T", "Annual hourly ambient air temperature (8760 values, °C).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Relative Humidity", "RH", "Annual hourly relative humidity (8760 values, %).", GH_ParamAccess.list);

            pManager.AddBooleanParameter("Transpose", "Transpose",
                "True (default): UTCI tree is {hour}(probes), typically 8760 branches with one value per probe. "
              + "False: UTCI tree is {probe}(hours).", GH_ParamAccess.item, true);
            pManager[4].Optional = true;

            pManager.AddParameter(new GH_ToggleParam("Run", "Run", "Enable UTCI calculation.", this, false));
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("UTCI", "U", "UTCI data tree. Default: {hour}(probes). With Transpose off: {probe}(hours).", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Comfort Hours", "H", "No-thermal-stress hours per probe.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Comfort %", "%", "Comfort percentage per probe.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            bool run = false;
            // With Run off, nothing else is read and no output is set, so downstream components
            // get no data.
            da.GetData(5, ref run);
            if (!run) { Message = "Ready"; return; }

            if (!da.GetDataTree(0, out GH_Structure<IGH_Goo> mrtTree)) return;
            // Only the first item is tested. If it is an MrtResult, every other item in the MRT
            // tree is ignored.
            MrtResult mrtResult = mrtTree.DataCount > 0 ? Unwrap(mrtTree.Branches[0][0]) as MrtResult : null;
            GH_Structure<IGH_Goo> windTree = null;
            da.GetDataTree(1, out windTree);
            // The first wind item is unwrapped once here and used twice: to spot an
            // AnnualWindField, and to tell an unconnected input from an unrecognised one.
            object windGoo = windTree?.DataCount > 0 ? Unwrap(windTree.Branches[0][0]) : null;
            AnnualWindField windField = windGoo as AnnualWindField;

            var airTemp = new List<double>();
            var relHumidity = new List<double>();

            if (!da.GetDataList(2, airTemp) || airTemp.Count == 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Connect annual hourly Air Temperature (°C)."); return; }
            if (!da.GetDataList(3, relHumidity) || relHumidity.Count == 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Connect annual hourly Relative Humidity (%)."); return; }
            bool transpose = true;
            da.GetData(4, ref transpose);

            // Spatial snapshot: a single MRT branch with one value per probe and exactly as many
            // Air Temperature / Relative Humidity values as probes, so each probe is paired with
            // its own weather value. A full year of weather makes that branch one probe's year.
            if (mrtResult == null && mrtTree.PathCount == 1 && mrtTree.Branches[0].Count > 1
                && airTemp.Count == mrtTree.Branches[0].Count && relHumidity.Count == airTemp.Count
                && airTemp.Count < HoursPerYear)
            {
                // For example, one branch of 50 MRT values with 50 temperatures and 50 humidities
                // is solved as 50 one-hour probes and the method ends here.
                SolveSpatialSnapshot(da, mrtTree.Branches[0], windTree, windField, airTemp, relHumidity, transpose);
                return;
            }

            // The shorter weather list sets the hour count. With 8760 temperatures and 4380
            // humidities, only the first 4380 hours are computed.
            int weatherHours = Math.Min(airTemp.Count, relHumidity.Count);
            if (weatherHours < HoursPerYear)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Air Temperature / Relative Humidity have {weatherHours} hours (< 8760); computing the overlapping hours.");

            bool mrtHourMajor = false;
            if (mrtResult == null)
            {
                int mrtBranchCount = mrtTree.PathCount > 0 ? mrtTree.Branches[0].Count : 0;
                // A first branch shorter than the weather series, in a tree with at least one
                // branch per weather hour, is read as {hour}(probes). For example, 8760 branches
                // of 200 values becomes 200 probes. A {probe}(8760) tree fails the first test,
                // because 8760 is not less than 8760.
                mrtHourMajor = mrtBranchCount < weatherHours && mrtTree.PathCount >= weatherHours;
            }
            var field = mrtResult != null ? MrtField.FromResult(mrtResult) : MrtField.FromTree(mrtTree, mrtHourMajor, weatherHours);
            int probeCount = field.ProbeCount;

            if (probeCount == 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No MRT data."); return; }
            if (mrtHourMajor)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "MRT input detected as {hour}(probes); converting it internally.");

            // A field counts only if it holds at least one probe. Per-probe series are checked
            // again inside the loop.
            bool hasAnnualWindField = windField != null && windField.ProbeCount > 0;
            // Bare numeric scalars (a single lone value, or one value per probe). Without this,
            // such input silently falls through to a calm 0.5 m/s.
            bool hasNumericWind = windTree?.DataCount > 0 && TryNumber(windTree.Branches[0][0], out _);

            // Only a missing first item leads here. A numeric wind tree skips both messages.
            if (windGoo == null)
            {
                // No wind wired in at all — UTCI uses a calm 0.5 m/s for every hour and probe,
                // so say so instead of looking like a successful CFD run.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "No wind field connected — UTCI is using a calm 0.5 m/s for every probe. "
                  + "Connect the Wind Speed (V) output of the Wind Factors component to include your CFD wind.");
            }
            else if (!hasAnnualWindField && !hasNumericWind)
            {
                // Something was wired but it is neither a wind field nor numeric.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "The Wind Speed (V) input was not recognized as a wind field "
                  + "(expected the Wind Speed output of the Wind Factors component); "
                  + "UTCI is falling back to a calm 0.5 m/s. Check the wiring.");
            }

            // Wind speeds are given at pedestrian height, but UTCI is defined at 10 m above
            // ground; lift them with a logarithmic wind profile.
            double windProfileMultiplier = Math.Log(1000.0) / Math.Log(180.0);

            // Temperature clamp and vapour pressure are functions of the hour alone, so
            // precompute them once per hour here rather than inside the probe loop.
            var taClampedByHour = new double[weatherHours];
            var paByHour = new double[weatherHours];
            for (int hour = 0; hour < weatherHours; hour++)
                Utci.PrecomputeHourlyBounds(airTemp[hour], relHumidity[hour],
                    out taClampedByHour[hour], out paByHour[hour]);

            // Each probe gets its own array, because MRT branches can differ in length. Values are
            // stored as float to keep the memory for probes times hours down.
            var utciResults = new float[probeCount][];
            var comfortHours = new int[probeCount];

            // Every probe is independent of every other one (its own UTCI series, its
            // own comfort count), so the solve parallelizes straight across probes
            // with no shared mutable state.
            Parallel.For(0, probeCount, i =>
            {
                // In probe-major trees each probe keeps its own branch length, capped at the
                // weather hours.
                int hours = Math.Min(field.HoursFor(i), weatherHours);
                utciResults[i] = new float[hours];

                // A wind series shorter than the probe's hours is not used at all. That probe
                // falls back to numeric wind or to calm air for every hour.
                bool hasProbeWind = hasAnnualWindField && i < windField.ProbeCount && windField.Speeds[i] != null
                    && windField.Speeds[i].Length >= hours;
                for (int hour = 0; hour < hours; hour++)
                {
                    double mrt = field.Value(i, hour);
                    // Precedence is field speed, then numeric input, then 0.5 m/s. When the
                    // numeric tree has no value for a cell, its 0.5 fallback is lifted like any
                    // other speed. The profile factor is ln 1000 / ln 180, about 1.33, so 2 m/s
                    // becomes about 2.66 m/s.
                    double wind = hasProbeWind
                        ? windField.Speeds[i][hour] * windProfileMultiplier
                        : hasNumericWind ? GetNumericWind(windTree, i, hour, probeCount, weatherHours, 0.5) * windProfileMultiplier
                                         : 0.5; // calm air — stated in the runtime message further up
                    double utci = Utci.CalcCorrectBoundsWithPa(
                        taClampedByHour[hour], paByHour[hour], wind, mrt);

                    // Category 0 is counted as comfort. Only the iteration for probe i writes
                    // comfortHours[i], so the parallel loop needs no lock.
                    if (Utci.ThermalStressCategory(utci) == 0)
                        comfortHours[i]++;

                    utciResults[i][hour] = (float)utci;
                }
            });

            // Outputs
            var outTree = new DataTree<GH_Number>();
            var hoursList = new int[probeCount];
            var pctList = new double[probeCount];

            for (int i = 0; i < probeCount; i++)
            {
                hoursList[i] = comfortHours[i];
                // The denominator is the number of hours this probe actually computed, not 8760.
                // For example, 4000 comfortable hours out of 8000 gives 50%.
                int checkedHours = utciResults[i]?.Length ?? 0;
                pctList[i] = checkedHours > 0 ? (double)comfortHours[i] / checkedHours * 100.0 : 0;
            }

            if (!transpose)
            {
                for (int i = 0; i < probeCount; i++)
                {
                    var path = new GH_Path(i);
                    // Branch {i} holds probe i's hourly series, with as many values as hours
                    // computed for it.
                    outTree.AddRange(Array.ConvertAll(utciResults[i], v => new GH_Number(v)), path);
                }
            }
            else
            {
                // {hour}(probes): one branch per hour, one value per probe
                int maxH = utciResults.Max(values => values?.Length ?? 0);
                for (int h = 0; h < maxH; h++)
                {
                    var branch = new List<GH_Number>(probeCount);
                    for (int i = 0; i < probeCount; i++)
                        if (utciResults[i]?.Length > h) branch.Add(new GH_Number(utciResults[i][h]));
                    outTree.AddRange(branch, new GH_Path(h));
                }
            }
            da.SetDataTree(0, outTree);
            da.SetDataList(1, hoursList);
            da.SetDataList(2, pctList);

            // The overall figure is an unweighted mean of the per-probe percentages, so a probe
            // with fewer hours counts as much as a full-year probe.
            double overallPct = probeCount > 0 ? pctList.Sum() / probeCount : 0;
            Message = transpose ? $"{overallPct:F1}% comfortable · Hours × Probes" : $"{overallPct:F1}% comfortable · Probes × Hours";
        }

        /// <summary>
        /// Treats each MRT value as a separate probe for one hour, paired with the temperature and
        /// humidity at the same index. Comfort is therefore 0 or 1 and the percentage 0 or 100.
        /// Here numeric wind is checked before a wind field, and a field contributes only its first
        /// speed. GetNumericWind is called with one weather hour, so any single-branch list whose
        /// length is not n matches the per-hour rule and gives its first value to every probe.
        /// </summary>
        private static void SolveSpatialSnapshot(IGH_DataAccess da,
            IList<IGH_Goo> mrt, GH_Structure<IGH_Goo> windTree, AnnualWindField windField,
            IReadOnlyList<double> airTemp, IReadOnlyList<double> relHumidity, bool transpose)
        {
            int n = mrt.Count;
            bool hasNumericWind = windTree?.DataCount > 0 && TryNumber(windTree.Branches[0][0], out _);
            var utci = new GH_Number[n];
            var comfort = new int[n];
            var pct = new double[n];
            double windProfileMultiplier = Math.Log(1000.0) / Math.Log(180.0);

            for (int i = 0; i < n; i++)
            {
                double wind = hasNumericWind ? GetNumericWind(windTree, i, 0, n, 1, 0.5) * windProfileMultiplier
                    : windField != null && i < windField.ProbeCount && windField.Speeds[i] != null && windField.Speeds[i].Length > 0
                        ? windField.Speeds[i][0] * windProfileMultiplier : 0.5;
                // A non-numeric MRT item leaves mrtValue at 0 rather than skipping the probe.
                TryNumber(mrt[i], out double mrtValue);
                // The bounds are computed directly here, because every probe has its own
                // temperature and humidity and nothing can be shared per hour.
                double value = Utci.CalcCorrectBounds(airTemp[i], relHumidity[i], wind, mrtValue);
                utci[i] = new GH_Number(value);
                comfort[i] = Utci.ThermalStressCategory(value) == 0 ? 1 : 0;
                pct[i] = comfort[i] * 100.0;
            }

            var outTree = new DataTree<GH_Number>();
            if (transpose)
            {
                // Transposed output is one hour branch {0} holding every probe. Otherwise each
                // probe gets a one-value branch.
                outTree.AddRange(utci, new GH_Path(0));
            }
            else
            {
                for (int i = 0; i < n; i++)
                    outTree.Add(utci[i], new GH_Path(i));
            }
            da.SetDataTree(0, outTree);
            da.SetDataList(1, comfort);
            da.SetDataList(2, pct);
        }

        /// <summary>
        /// After a file is loaded, the wind input is set back to tree access, whatever the stored
        /// file recorded. SolveInstance reads it with GetDataTree and relies on the whole
        /// structure.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            bool ok = base.Read(reader);
            if (Params.Input.Count > 1)
                Params.Input[1].Access = GH_ParamAccess.tree;
            return ok;
        }

        /// <summary>
        /// Lets values that arrive inside an object wrapper, such as MrtResult or AnnualWindField,
        /// be matched by type.
        /// </summary>
        private static object Unwrap(IGH_Goo goo) =>
            goo is GH_ObjectWrapper wrapper ? wrapper.Value : goo;

        /// <summary>
        /// Accepts Grasshopper numbers and integers, and wrapped double, float or int values.
        /// Anything else, text included, returns false with value set to 0.
        /// </summary>
        private static bool TryNumber(IGH_Goo goo, out double value)
        {
            if (goo is GH_Number number) { value = number.Value; return true; }
            if (goo is GH_Integer integer) { value = integer.Value; return true; }
            if (goo is GH_ObjectWrapper wrapper)
            {
                switch (wrapper.Value)
                {
                    case double d: value = d; return true;
                    case float f: value = f; return true;
                    case int k: value = k; return true;
                }
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// The order of the checks decides ambiguous shapes. A single branch whose length equals
        /// probeCount is read per probe, even if that length also equals the weather hours. A tree
        /// whose branch count equals probeCount is read as {probe}(hours) before {hour}(probes) is
        /// tried. A shape that matches but has a non-numeric cell goes on to the later rules and
        /// can end at the fallback.
        /// </summary>
        private static double GetNumericWind(GH_Structure<IGH_Goo> tree, int probe, int hour, int probeCount, int weatherHours, double fallback)
        {
            if (tree == null || tree.DataCount == 0) return fallback;

            // One value per probe, held for all hours
            if (tree.PathCount == 1 && tree.Branches[0].Count == probeCount && TryNumber(tree.Branches[0][probe], out double perProbe))
                return perProbe;
            // One value per hour, shared by all probes
            if (tree.PathCount == 1 && tree.Branches[0].Count >= weatherHours && TryNumber(tree.Branches[0][hour], out double perHour))
                return perHour;
            // A single lone value
            if (tree.DataCount == 1 && TryNumber(tree.Branches[0][0], out double single))
                return single;
            // {probe}(hours)
            if (tree.PathCount == probeCount && tree.Branches[probe].Count > hour && TryNumber(tree.Branches[probe][hour], out double probeMajor))
                return probeMajor;
            // {hour}(probes)
            if (tree.PathCount >= weatherHours && tree.Branches[hour].Count > probe && TryNumber(tree.Branches[hour][probe], out double hourMajor))
                return hourMajor;

            return fallback;
        }

        /// <summary>
        /// Gives one probe-by-hour reader over two stores: dense float arrays taken from an
        /// MrtResult, or the raw Grasshopper tree. For the tree, each lookup reads the cell at that
        /// moment, in either orientation.
        /// </summary>
        private sealed class MrtField
        {
            private readonly float[][] _byProbe;
            private readonly GH_Structure<IGH_Goo> _tree;
            private readonly bool _hourMajor;
            /// <summary>
            /// This holds the MrtResult hour count, or the tree's branch count. The branch count
            /// stands for the hours only in hour-major mode.
            /// </summary>
            private readonly int _hours;

            private MrtField(float[][] byProbe, GH_Structure<IGH_Goo> tree, bool hourMajor, int probeCount, int hours)
            {
                _byProbe = byProbe; _tree = tree; _hourMajor = hourMajor; _hours = hours; ProbeCount = probeCount;
            }

            public int ProbeCount { get; }

            public static MrtField FromResult(MrtResult result) =>
                new MrtField(result.AnnualByProbe, null, false, result.ProbeCount, result.HourCount);

            public static MrtField FromTree(GH_Structure<IGH_Goo> tree, bool hourMajor, int weatherHours)
            {
                // In hour-major mode the probe count is the shortest branch among the hours that
                // will be used, so every hour has a value for each probe. Branches of 200, 200 and
                // 199 give 199 probes.
                int probeCount = hourMajor
                    ? tree.Branches.Take(Math.Min(weatherHours, tree.PathCount)).Min(branch => branch.Count)
                    : tree.PathCount;
                // The branch count passed as hours only matters in hour-major mode. Probe-major
                // lookups use each branch's own length.
                return new MrtField(null, tree, hourMajor, probeCount, tree.PathCount);
            }

            /// <summary>
            /// A result store gives every probe the same hour count. A probe-major tree gives the
            /// length of that probe's branch.
            /// </summary>
            public int HoursFor(int probe) => _byProbe != null ? _hours : (_hourMajor ? _hours : _tree.Branches[probe].Count);

            public double Value(int probe, int hour)
            {
                // Result arrays are indexed directly. Any hour up to HoursFor must exist in them.
                if (_byProbe != null) return _byProbe[probe][hour];
                // A cell that does not hold a number reads as 0 MRT instead of raising an error.
                return TryNumber(_hourMajor ? _tree.Branches[hour][probe] : _tree.Branches[probe][hour], out double value)
                    ? value : 0;
            }
        }
    }
}
