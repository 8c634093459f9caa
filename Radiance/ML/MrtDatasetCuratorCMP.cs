/*
 * Collects solved MRT probes, optional building geometry, an optional UTCI tree and an optional
 * EPW file, derives per-probe spatial features, and passes them to MrtDatasetWriter. The writer
 * produces CSV parts on a worker thread behind a progress dialog. Each export takes two solves.
 * The solve with Run on validates the inputs, builds the MrtDatasetProbe list and starts the
 * dialog. When the task ends, the completion callback records success, failure or cancellation in
 * the instance fields and calls ExpireSolution. The next solve, with Run off, reports that outcome
 * and replays the cached file list and row count. ExtractUtci reshapes the UTCI tree into one
 * float series per probe.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GUI;
using Rhino.Geometry;
using MetaFOAM;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Radiance.ML;

/// <summary>
/// Export an MRT solve as a machine-learning dataset: one row per sensor per
/// hour, with spatial features, a meteorological climate block, and the
/// radiant and thermal targets.
/// </summary>
public class MrtDatasetCuratorCMP : GH_BeautifulComponent
{
    // Solve state lives on the instance because the writer runs on a worker
    // thread and the progress dialog outlives the Solve call (see ProgressDialog).
    private bool _running;
    /// <summary>
    /// Set by the completion callback, shown by the next solve and then cleared there;
    /// _pendingCanceled follows the same pattern.
    /// </summary>
    private string _pendingError;
    private bool _pendingCanceled;
    /// <summary>
    /// Non-null only while an export is in progress; the completion callback clears it.
    /// </summary>
    private ProgressDialog _progressDialog;
    /// <summary>
    /// Last successful export, replayed on every solve with Run off until another export succeeds;
    /// a failed or canceled export leaves it unchanged.
    /// </summary>
    private List<string> _cachedFiles;
    private long _cachedRows;

    public MrtDatasetCuratorCMP() : base(
        "MRT Dataset Curator",
        "MRTCurator",
        "Export the solved MRT field as a machine-learning dataset: one row per " +
        "sensor per hour with spatial features, hourly climate drivers and the " +
        "MRT/UTCI targets.",
        "Eddy3D", "14 | ML") { }

    public override Guid ComponentGuid => new("3F1C7A28-9B4E-4D06-8E52-C1A7F35B9D64");

    public override GH_Exposure Exposure => GH_Exposure.primary;
    protected override Bitmap Icon => Eddy3DIcons.For(Name);

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Probes", "X",
            "Solved probes from the MRT component. Sensors that never went " +
            "through the solve carry no MRT series and are rejected.",
            GH_ParamAccess.list);

        pManager.AddGeometryParameter("Buildings", "B",
            "Building Breps or meshes, used for the signed-distance and " +
            "roof-height features. Leave unconnected to write those columns as " +
            "NaN.",
            GH_ParamAccess.list);
        pManager[1].Optional = true;

        pManager.AddNumberParameter("UTCI", "U",
            "Optional UTCI tree from the UTCI (Simulation) component, " +
            "{hour}(probes) or {probe}(hours). Branch order must match the " +
            "Probes list. Unconnected writes NaN.",
            GH_ParamAccess.tree);
        pManager[2].Optional = true;

        pManager.AddTextParameter("EPW", "W",
            "Path to the EPW weather file — supplies the hourly climate " +
            "columns (DNI, DHI, GHI, dry-bulb, RH, wind, sun position). " +
            "Unconnected writes those columns as NaN.",
            GH_ParamAccess.item);
        pManager[3].Optional = true;

        pManager.AddTextParameter("Folder", "F",
            "Output folder for the CSV parts. Created if it does not exist.",
            GH_ParamAccess.item);

        pManager.AddTextParameter("Name", "N",
            "File-name stem; parts are written as {Name}_part0001.csv. " +
            "Defaults to the folder name.",
            GH_ParamAccess.item);
        pManager[5].Optional = true;

        pManager.AddNumberParameter("Ground Level", "G",
            "Datum the relative height and roof height are measured from. " +
            "Defaults to the lowest sensor. Pin it explicitly when curating " +
            "several cases into one dataset, or the datum shifts with the " +
            "sensor grid and the height features stop being comparable.",
            GH_ParamAccess.item);
        pManager[6].Optional = true;

        pManager.AddIntegerParameter("Rows per File", "R",
            "Soft cap on data rows per CSV part (default 2,000,000). An hour " +
            "is never split across parts, so a case with more sensors than " +
            "this writes one hour per part.",
            GH_ParamAccess.item, 2_000_000);
        pManager[7].Optional = true;

        pManager.AddParameter(new GH_ToggleParam("Run", "Run", "Write the dataset.",
            this, false));
        pManager[8].Optional = true;
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Files", "F", "The written CSV parts, in order.",
            GH_ParamAccess.list);
        pManager.AddIntegerParameter("Rows", "R",
            "Total data rows written, excluding headers.", GH_ParamAccess.item);
        pManager.AddTextParameter("Columns", "C", "The dataset's column names, in write order.",
            GH_ParamAccess.list);
    }

    protected override void Solve(IGH_DataAccess da)
    {
        // Always set the schema, so it is inspectable even before the export runs.
        da.SetDataList(2, MrtDatasetWriter.Columns);

        var probeInput = new List<GH_ObjectWrapper>();
        if (!da.GetDataList(0, probeInput) || probeInput.Count == 0)
        {
            return;
        }

        var buildingsInput = new List<GeometryBase>();
        da.GetDataList(1, buildingsInput);
        da.GetDataTree(2, out GH_Structure<GH_Number> utciTree);

        string epwPath = null;      da.GetData(3, ref epwPath);
        string folder = null;       da.GetData(4, ref folder);
        string nameInput = null;    da.GetData(5, ref nameInput);
        double groundInput = double.NaN; da.GetData(6, ref groundInput);
        int rows = 2_000_000;       da.GetData(7, ref rows);
        bool run = false;           da.GetData(8, ref run);

        // Items that are not RadProbe are dropped without a message; only an entirely empty result
        // counts as an error.
        var probes = new List<RadProbe>(probeInput.Count);
        foreach (GH_ObjectWrapper goo in probeInput)
        {
            if (goo?.Value is RadProbe p)
            {
                probes.Add(p);
            }
        }

        if (probes.Count == 0)
        {
            Error("No valid probes — wire the Probes output of the MRT component.");
            return;
        }

        // Counts probes whose series is null or empty; if every probe is missing the export stops,
        // otherwise those probes still get rows with NaN targets.
        int missing = probes.Count(p => p.Mrt == null || p.Mrt.Length == 0);
        if (missing == probes.Count)
        {
            Error("The probes carry no MRT values. Run the MRT component before curating.");
            return;
        }

        if (missing > 0)
        {
            Warning($"{missing} of {probes.Count} probes carry no MRT values; their target " +
                "columns will be NaN.");
        }

        // The hour count is the longest series among the probes, so a probe with no series does
        // not shorten the dataset; series of 8760 and none give 8760.
        int hours = probes.Max(p => p.Mrt?.Length ?? 0);
        Message = $"{probes.Count} × {hours} h";

        if (!run)
        {
            // A solve triggered while the worker is still writing only shows this remark; outputs
            // 0 and 1 stay empty until the callback finishes.
            if (_running)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Writing dataset…");
                return;
            }

            if (_pendingError != null)
            {
                Error($"Dataset export failed: {_pendingError}");
                // Cleared after reporting so the error appears on one solve only.
                _pendingError = null;
            }

            if (_pendingCanceled)
            {
                Warning("Export canceled.");
                _pendingCanceled = false;
            }

            if (_cachedFiles != null)
            {
                da.SetDataList(0, _cachedFiles);
                da.SetData(1, _cachedRows);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Click Run to write the dataset.");
            }
            return;
        }

        // The toggle is reset before any validation, so a failed check below still leaves Run off
        // and a new click is needed.
        ResetToggle("Run");
        // A Run that arrives while an export is in progress is ignored rather than starting a
        // second writer.
        if (_running)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(folder))
        {
            Error("Folder is required.");
            return;
        }

        // Zero or negative caps are rejected; an hour is never split across parts, so any positive
        // value still writes at least one hour per file.
        if (rows < 1)
        {
            Error("Rows per File must be at least 1.");
            return;
        }

        // --- Weather (optional) ---
        Weather weather = null;
        if (!string.IsNullOrWhiteSpace(epwPath))
        {
            // A path that is given but missing is an error, unlike an unconnected EPW, which only
            // yields NaN climate columns.
            if (!File.Exists(epwPath))
            {
                Error($"EPW file not found: {epwPath}");
                return;
            }
            try
            {
                weather = new Weather(epwPath);
            }
            catch (Exception ex)
            {
                Error($"Failed to parse EPW: {ex.Message}");
                return;
            }
        }
        else
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                "No EPW connected — the climate columns will be NaN.");
        }

        // --- Spatial features (optional) ---
        var positions = probes.Select(p => new Point3d(p.Point.X, p.Point.Y, p.Point.Z)).ToList();
        // The default datum is the lowest sensor height; a connected Ground Level value replaces
        // it.
        double groundZ = double.IsNaN(groundInput)
            ? positions.Min(p => p.Z)
            : groundInput;

        var validBuildings = SpatialFeatures.ValidBuildings(buildingsInput);
        // Separates geometry that was connected but rejected by ValidBuildings (warning) from
        // nothing connected at all (remark).
        if (buildingsInput.Count > 0 && validBuildings.Count == 0)
        {
            Warning("No valid building Breps or meshes were supplied; the SDF and " +
                "roof-height columns will be NaN.");
        }
        else if (validBuildings.Count == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                "No Buildings connected — the SDF and roof-height columns will be NaN.");
        }

        // context is indexed like positions, so context[i] belongs to probes[i].
        var context = SpatialFeatures.Measure(positions, validBuildings);
        // Null when UTCI is unconnected or unusable; each probe then gets a null series.
        float[][] utci = ExtractUtci(utciTree, probes.Count, hours);

        var curated = new List<MrtDatasetProbe>(probes.Count);
        for (int i = 0; i < probes.Count; i++)
        {
            double roof = context[i].RoofElevation;
            double dist = context[i].DistanceToNearest;

            // Ground cannot legitimately sit below the roof, so clamp it — an
            // exported building_height < 0 or z_rel < 0 would read as data.
            double ground = double.IsNaN(roof) ? groundZ : Math.Max(groundZ, roof);

            // Heights are measured from the higher of the datum and a known roof elevation. With
            // groundZ 0, roof 12 and a sensor at 13.5, ground is 12, ZRelative is 1.5 and
            // BuildingHeight is 12. A roof at -2 gives BuildingHeight 0 and leaves ground at 0.
            // Sdf stores the negated distance and stays NaN when no distance was measured.
            curated.Add(new MrtDatasetProbe
            {
                Probe = probes[i],
                Sdf = double.IsNaN(dist) ? double.NaN : -dist,
                BuildingHeight = double.IsNaN(roof)
                    ? double.NaN
                    : Math.Max(0.0, roof - groundZ),
                ZRelative = positions[i].Z - ground,
                Utci = utci != null ? utci[i] : null,
            });
        }

        // BaseName falls back to the folder's last name when Name is blank; a given Name is
        // trimmed.
        var options = new MrtDatasetOptions
        {
            OutputDirectory = folder,
            BaseName = string.IsNullOrWhiteSpace(nameInput) ? FolderStem(folder) : nameInput.Trim(),
            MaxRowsPerFile = rows,
        };

        // Set before the dialog starts so any solve during the export sees it; pending outcomes
        // from an earlier export are cleared so they do not mix with this one.
        _running = true;
        _pendingError = null;
        _pendingCanceled = false;

        IReadOnlyList<string> written = null;
        // The row count reported on success comes from RowCount on the same curated list, computed
        // before writing, not from the files written.
        var expectedRows = MrtDatasetWriter.RowCount(curated);

        // The dialog calls the delegate with a cancellation source, and its token goes to both
        // Task.Run and Write, so cancelling can prevent the task from starting or stop a write in
        // progress. written is assigned by the worker and read in the completion callback.
        _progressDialog = new ProgressDialog(
            cts => Task.Run(() => written = MrtDatasetWriter.Write(curated, weather, options, cts.Token),
                            cts.Token),
            "MRT Dataset Export",
            (canceled, error) =>
            {
                // Clearing _running and the dialog first lets the solve triggered below skip the
                // running branch and report the outcome.
                _running = false;
                _progressDialog = null;
                if (canceled)
                {
                    _pendingCanceled = true;
                }
                else if (error != null)
                {
                    _pendingError = error.Message;
                }
                else
                {
                    // A null return from Write is stored as an empty list, so Files shows as empty
                    // rather than falling back to the Click Run remark.
                    _cachedFiles = written?.ToList() ?? new List<string>();
                    _cachedRows = expectedRows;
                }
                // Triggers the Run-off solve that reads the pending fields and the cached outputs.
                ExpireSolution(true);
            },
            1000.0);
        _progressDialog.Show();
    }

    /// <summary>
    /// Read a UTCI tree into a probe-indexed block. Accepts either shape the UTCI
    /// component produces ({hour} x probes, or {probe} x hours); the probe count
    /// disambiguates. Returns null — with a warning — when the tree fits neither.
    /// </summary>
    private float[][] ExtractUtci(GH_Structure<GH_Number> tree, int probeCount, int hours)
    {
        // A missing or empty tree returns null without a warning, the same as an unconnected
        // input.
        if (tree == null || tree.PathCount == 0 || tree.DataCount == 0)
        {
            return null;
        }

        // Only the first branch's width is inspected; the orientation test compares that width and
        // the branch count with probeCount.
        int branchWidth = tree.Branches[0].Count;
        bool hourMajor;
        // With 500 probes and 8760 hours: 8760 branches of 500 values are hour-major, 500 branches
        // of 8760 values are probe-major, and 500 × 500 is taken as hour-major. 24 branches of 100
        // values match neither and return null.
        if (branchWidth == probeCount && tree.PathCount != probeCount)
        {
            hourMajor = true;
        }
        else if (tree.PathCount == probeCount && branchWidth != probeCount)
        {
            hourMajor = false;
        }
        else if (branchWidth == probeCount)
        {
            hourMajor = true; // Square; both orientations agree.
        }
        else
        {
            Warning($"UTCI tree is {tree.PathCount} branches × {branchWidth} values, which matches " +
                $"neither {{hour}}({probeCount} probes) nor {{probe}}({hours} hours); the utci " +
                "column will be NaN.");
            return null;
        }

        var utci = new float[probeCount][];
        for (int p = 0; p < probeCount; p++)
        {
            // Every cell starts as NaN, so hours or probes the tree does not cover, and null
            // items, stay NaN in the export.
            utci[p] = new float[hours];
            for (int h = 0; h < hours; h++)
            {
                utci[p][h] = float.NaN;
            }
        }

        if (hourMajor)
        {
            // Both loops are bounded by the smaller of the tree size and the expected size, so
            // short trees leave NaN and extra branches or values are ignored; 24 hour branches
            // against 8760 hours fill only hours 0 to 23.
            for (int h = 0, hLim = Math.Min(tree.PathCount, hours); h < hLim; h++)
            {
                var branch = tree.Branches[h];
                for (int p = 0, pLim = Math.Min(branch.Count, probeCount); p < pLim; p++)
                {
                    if (branch[p] != null)
                    {
                        utci[p][h] = (float)branch[p].Value;
                    }
                }
            }
        }
        else
        {
            for (int p = 0, pLim = Math.Min(tree.PathCount, probeCount); p < pLim; p++)
            {
                var branch = tree.Branches[p];
                for (int h = 0, hLim = Math.Min(branch.Count, hours); h < hLim; h++)
                {
                    if (branch[h] != null)
                    {
                        utci[p][h] = (float)branch[h].Value;
                    }
                }
            }
        }

        return utci;
    }

    private static string FolderStem(string folder)
    {
        // Trailing separators are trimmed so a path such as data/case1/ still yields case1; a
        // blank name falls back to mrt_dataset.
        var name = new DirectoryInfo(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Name;
        return string.IsNullOrWhiteSpace(name) ? "mrt_dataset" : name;
    }
}
