using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GUI;
using MetaFOAM;
using Rhino.Geometry;
using Radiance.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Radiance.CMP
{
    // Computes outdoor surface temperature at analysis points using the
    // frequency-domain admittance method from:
    //   "Applying Frequency Domain Methods for Calculating Outdoor Surface
    //   Temperatures." In: Proceedings of the 12th National Conference of
    //   IBPSA-USA, Minneapolis, MN (2026).
    //   https://publications.ibpsa.org/conference/paper/?id=simbuild2026_1312
    //
    // Produces an annual result: hourly surface temperature per point. Optionally
    // persists the solved year inside the saved definition so it survives
    // save/reopen (toggle from the component right-click menu; off keeps files
    // small at the cost of one re-run after reopening).
    public class SurfaceTempCMP : GH_BeautifulComponent
    {
        /// <summary>
        /// One year of hourly values. The output carries this many hours per point, 8760 for a
        /// non-leap year.
        /// </summary>
        private const int HoursPerYear = 8760;

        /// <summary>
        /// Hash of the inputs that produced _cachedResult. The two fields are set together, and
        /// cleared together, so a restore never pairs a result with the wrong inputs.
        /// </summary>
        private string _cachedInputHash;
        private SurfaceTempResult _cachedResult;
        /// <summary>
        /// Defaults to on. A file saved before this flag existed has no stored value, so Read
        /// leaves it true.
        /// </summary>
        private bool _persistResults = true;

        // Item inputs. A multi-item wire on these does not error: Grasshopper
        // re-runs the component once per item, so per-point data multiplies the
        // whole solve and then truncates to one item out.
        private static readonly int[] SingleValueInputs = new[] { 2, 3, 4, 6 };

        // Labels of any single-value inputs fed more than one item, or null when all
        // wires are single-valued.
        private string OverfedSingleValueInputs()
        {
            
            List<string> overfed = null;
            foreach (int index in SingleValueInputs)
            {
                // Skips indices the component does not have yet, so the check cannot throw while
                // parameters are being rebuilt.
                if (index >= this.Params.Input.Count) continue;
                IGH_Param param = this.Params.Input[index];
                // Counts items across all branches. Two single-item branches also trip the check,
                // because Grasshopper iterates those too.
                if (param.VolatileDataCount > 1)
                {
                    if (overfed == null) overfed = 
                    new List<string>();
                    overfed.Add($"{param.Name} ({param.VolatileDataCount} items)");
                }
            }
            // A null return means the solve may go ahead. The caller tests for null, not for an
            // empty string.
            return overfed == null ? null : string .Join(", ", overfed);
        }

        // Input data layout:
        // 0 Points | 1 Vectors | 2 EPW | 3 Material | 4 Indoor Temp (optional) |
        // 5 Sky View (optional) | 6 Run (optional, at the end)

        public SurfaceTempCMP() : base(
            "SurfaceTemp",
            "SurfaceTemp",
            "Solves outdoor surface temperature per analysis point via the frequency-domain admittance method (no thermal mesh, no warm-up). Feeds a future MRT component alongside Sky Exposure.\n\nMethod: Doe, J., Roe, R. and Poe, P. (2026). Applying Frequency Domain Methods for Calculating Outdoor Surface Temperatures. Proceedings of the 12th National Conference of IBPSA-USA, Minneapolis, MN.\nhttps://publications.ibpsa.org/conference/paper/?id=simbuild2026_1312",
            "Eddy3D",
            "12 | MRT · SurfaceTemp")
        { }

        public override Guid ComponentGuid => new Guid("2D4E6F81-3A5B-4C7D-9E1F-0A2B3C4D5E61");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon
        {
            get
            {
                Bitmap icon = Eddy3DIcons.For(this.Name);
                if (icon != null) return icon;
                byte[] bytes = Resources.Eddy_SurfaceTemp;
                if (bytes == null) return null;
                // The bitmap reads from the stream for its whole life, so the stream stays open.
                MemoryStream stream = new MemoryStream(bytes);
                return new Bitmap(stream);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "Pts", "Analysis points.", GH_ParamAccess.list);
            pManager.AddVectorParameter("Vectors", "Vec",
                "Normal vector at each analysis point (e.g. from Eddy3D's Brep Grid Points), one per point.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("EPW", "EPW", "Path to an EPW weather file.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Material", "Mat", "SurfaceTemp material (from the SurfaceTemp Material component).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Indoor Temp", "Tin",
                "Indoor design temperature (°C) for wall/roof materials. Ignored for ground materials, which use the EPW annual mean air temperature instead.",
                GH_ParamAccess.item, 22.0);
            // The 22.0 default only applies when unconnected. ReadInputs also starts from 22.0, so
            // both paths agree.
            Params.Input[4].Optional = true;
            pManager.AddNumberParameter("Sky View", "Sky",
                "Optional sky view factor (0-1) per analysis point, from Sky Exposure. One value per point, or a single value for all points. Unconnected points fall back to the ideal tilt-based value (no context occlusion).",
                GH_ParamAccess.list);
            Params.Input[5].Optional = true;

            pManager.AddParameter(new GH_ToggleParam("Run", "Run", "Enable the surface-temperature calculation.", this, false));
            // The solve reads Run by this fixed index. Inserting an input before it shifts it, and
            // the same applies to SingleValueInputs and the Solve indices.
            Params.Input[6].Optional = true; // item index 6 = "Run"
        }

        // Results are large (hours x points), so the whole solve is output as a
        // single item.
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Result", "R",
                "The complete solve — every analysis point's full 8760-hour series —" +
                " as a single item, so it costs one wire instead of a tree. Feed it to" +
                " Deconstruct SurfaceTemp for per-point annual mean/min/max, or for the" +
                " hours of any subset.", GH_ParamAccess.item);
        }

        protected override void Solve(IGH_DataAccess da)
        {
            string overfed = OverfedSingleValueInputs();
            if (overfed != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"These inputs take a single value but received a list: {overfed}." +
                    " Grasshopper would run this component once per item, re-solving" +
                    " every point each time. If this document was saved against an" +
                    " earlier version of SurfaceTemp — which had a HOY input at" +
                    " position 5 — every wire after it has shifted by one and must" +
                    " be reconnected. Hour selection now lives on Deconstruct" +
                    " SurfaceTemp.");
                return;
            }

            // Run is the last input (item index 6). Without it, the result of the last
            // solve is restored when the same inputs are loaded again, and left blank
            // until Run is ticked.
            bool run = false;
            // GetData leaves run false when Run is unwired or empty, so the component never solves
            // without an explicit toggle.
            da.GetData(6, ref run);
            // With nothing cached and no Run, reading and hashing the inputs is skipped entirely.
            if (!run && _cachedResult == null)
            {
                Message = "Ready";
                return;
            }

            // Errors are reported only when Run is on. With Run off, a bad input just shows
            // "Ready" and no error.
            SolveInputs inputs = ReadInputs(da, run);
            if (inputs == null)
            {
                Message = run ? null : "Ready";
                return;
            }

            if (!run)
            {
                // A cached result is restored only when the current inputs hash the same as the
                // ones that produced it. This also covers a result loaded from the saved file.
                if (_cachedInputHash == inputs.Hash)
                {
                    Message = $"Restored · {_cachedResult.PointCount} pts";
                    Emit(da, _cachedResult);
                }
                else
                {
                    // Inputs changed since the last run — say so rather than silently reusing
                    // the stale result.
                    Message = "Inputs changed — press Run";
                }
                return;
            }

            Message = null;
            Weather weather;
            // Any parse failure stops the run, and the previous cache stays untouched.
            try { weather = new Weather(inputs.EpwPath); }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to parse EPW: {ex.Message}");
                return;
            }

            // Ground materials replace the indoor boundary with the EPW annual mean dry-bulb. The
            // hash still holds inputs.IndoorTemp, so a changed EPW is caught by the file key
            // instead.
            double indoorTemp = inputs.IsGround
                ? weather.DryBulbTemp.Average()
                : inputs.IndoorTemp;

            // Re-solve only when this run's inputs differ from the last one — geometry,
            // EPW, material, or indoor temp. (This run already read `run`/`inputs` above;
            // the cached-restore path for the no-Run case returns before reaching here,
            // so the two paths share the same input-hash contract.)
            if (_cachedInputHash != inputs.Hash || _cachedResult == null ||
                _cachedResult.PointCount != inputs.Points.Count)
            {
                // Decompose each normal into (tilt, azimuth).
                var tilts = new double[inputs.Points.Count];
                var azimuths = new double[inputs.Points.Count];
                for (int i = 0; i < inputs.Points.Count; i++)
                {
                    Vector3d normal = inputs.Vectors[i];
                    (tilts[i], azimuths[i]) = SurfaceTempSolar.TiltAzimuthFromNormal(new Vec3(normal.X, normal.Y, normal.Z));
                }

                // Sky view is broadcast as follows. n values for n points are used per point, and
                // one value is repeated for all. Any other count becomes null, and every point
                // then falls back to its tilt-based value.
                var skyViews = inputs.SkyView.Count == inputs.Points.Count
                    ? inputs.SkyView.ToArray()
                    : inputs.SkyView.Count == 1
                        ? Enumerable.Repeat(inputs.SkyView[0], inputs.Points.Count).ToArray()
                        : null;
                // Counts the distinct solves before running them. For 100 points on 3 orientations
                // this returns 3, and the remark below is raised.
                int solveCount = SurfaceTempBatch.PlannedSolveCount(tilts, azimuths, skyViews);
                var annualByPoint = SurfaceTempBatch.ComputeAnnual(
                    weather, tilts, azimuths, inputs.Material, indoorTemp, skyViews);
                // Fewer solves than points means shared orientations. This is a remark, not a
                // warning.
                if (solveCount < inputs.Points.Count)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"{inputs.Points.Count} points needed only {solveCount} " +
                        $"solve{(solveCount == 1 ? "" : "s")} — they share orientations, " +
                        "and one orientation answers every sky view on it.");
                // The hash is stored only after the result is built. If ComputeAnnual throws, the
                // old pair stays consistent.
                _cachedResult = new SurfaceTempResult(annualByPoint, inputs.Material.Name,
                    Path.GetFileName(inputs.EpwPath));
                _cachedInputHash = inputs.Hash;
            }

            Message = $"{_cachedResult.PointCount} pts";
            Emit(da, _cachedResult);
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            System.Windows.Forms.ToolStripMenuItem item = GH_DocumentObject.Menu_AppendItem(
                menu, "Save results in file", (_, _) =>
                {
                    _persistResults = !_persistResults;
                    // Recompute so the toggle takes effect. The result is only written on the next
                    // save, not now.
                    ExpireSolution(recompute: true);
                }, enabled: true, @checked: _persistResults);
            item.ToolTipText = "Store the solved year inside the .gh so reopening it" +
                " shows results without re-running. Costs roughly 29 MB per 4500" +
                " analysis points; turn it off to keep the file small.";
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            bool ok = base.Write(writer);
            // The flag is always written, even with nothing cached, so the off choice survives
            // reopening.
            writer.SetBoolean("SurfaceTempPersistResults", _persistResults);
            // The blob is written only with both a result and its hash. A blob without its hash
            // could never be matched on restore.
            if (_persistResults && _cachedResult != null && _cachedInputHash != null)
            {
                try
                {
                    writer.SetString("SurfaceTempCacheHash", _cachedInputHash);
                    // An encode failure drops only the cache entries. The base write result is
                    // still returned.
                    writer.SetByteArray("SurfaceTempCacheBlob",
                        SurfaceTempResultCodec.Encode(_cachedResult));
                }
                catch (Exception)
                {
                    // Skip rather than fail the file write.
                }
            }

            return ok;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            bool ok = base.Read(reader);
            try
            {
                if (reader.ItemExists("SurfaceTempPersistResults"))
                    _persistResults = reader.GetBoolean("SurfaceTempPersistResults");
                // Both keys are required. The hash is read only after a successful decode, so a
                // failed decode leaves the previous state in place.
                if (reader.ItemExists("SurfaceTempCacheHash") && reader.ItemExists("SurfaceTempCacheBlob"))
                {
                    
                    byte[] blob = reader.GetByteArray("SurfaceTempCacheBlob");
                    SurfaceTempResult decoded = SurfaceTempResultCodec.Decode(blob);
                    if (decoded != null)
                    {
                        _cachedResult = decoded;
                        _cachedInputHash = reader.GetString("SurfaceTempCacheHash");
                    }
                }
            }
            catch (Exception)
            {
                // Corrupt/unreadable stored data: drop the cache rather than fail
                // the file load.
                _cachedResult = null;
                _cachedInputHash = null;
            }

            return ok;
        }

        // FNV-1a hash of the inputs; the EPW file is keyed by its size, write time
        // and file name rather than its content.
        private static string ComputeInputHash(
            IReadOnlyList<Point3d> points, IReadOnlyList<Vector3d> vectors,
            string epw, SurfaceTempAssembly material, double indoorTemp, bool isGround,
            IReadOnlyList<double> skyView)
        {
            // FNV-1a 64-bit offset basis. 1099511628211 is the matching FNV prime.
            ulong h = 14695981039346656037UL;
            // XOR then multiply, one byte at a time, which is the FNV-1a order. Swapping the two
            // steps gives FNV-1.
            void Bytes(byte[] b) { foreach (byte x in b) { h ^= x; h *= 1099511628211UL; } }
            void D(double v) => Bytes(BitConverter.GetBytes(v));
            void L(long v) => Bytes(BitConverter.GetBytes(v));
            // Count prefixes keep differently split lists from hashing alike. Layers and sky view
            // are prefixed the same way below.
            L(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                D(points[i].X); D(points[i].Y); D(points[i].Z);
                // vectors[i] is indexed per point. ReadInputs has already ensured vecs.Count ==
                // pts.Count.
                D(vectors[i].X); D(vectors[i].Y); D(vectors[i].Z);
            }
            // A missing EPW contributes nothing to the hash. Editing the file in place changes its
            // size or write time and so forces a re-solve.
            if (!string.IsNullOrEmpty(epw) && File.Exists(epw))
            {
                FileInfo fi = new FileInfo(epw);
                L(fi.Length);
                L(fi.LastWriteTimeUtc.Ticks);
                // Only the low byte of each char is mixed in, since it is XORed before the
                // multiply.
                foreach (char c in Path.GetFileName(epw)) { h ^= c; h *= 1099511628211UL; }
            }
            // A null name hashes the same as an empty name.
            foreach (char c in material.Name ?? "") { h ^= c; h *= 1099511628211UL; }
            D(material.RSi); D(material.RSo); D(material.Absorptivity);
            L(material.Layers.Count);
            foreach (SurfaceTempLayer layer in material.Layers)
            {
                D(layer.Thickness); D(layer.Conductivity);
                D(layer.Density); D(layer.SpecificHeat);
            }
            D(indoorTemp);
            // isGround follows from material.Name, which is already hashed. It is kept as its own
            // term.
            L(isGround ? 1 : 0);
            L(skyView.Count);
            foreach (double sv in skyView) D(sv);
            return h.ToString("x16");
        }

        private sealed class SolveInputs
        {
            public List<Point3d> Points;
            public List<Vector3d> Vectors;
            public string EpwPath;
            public SurfaceTempAssembly Material;
            public double IndoorTemp;
            public bool IsGround;
            public List<double> SkyView;
            public string Hash;
        }

        // Reads and validates the inputs; errors are reported only when asked to
        // (i.e. when Run is on).
        private SolveInputs ReadInputs(IGH_DataAccess da, bool reportErrors)
        {
            void Error(string message)
            {
                if (reportErrors) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
            }

            List<Point3d> pts = new List<Point3d>();
            List<Vector3d> vecs = new List<Vector3d>();
            string epw = null;
            object mat = null;
            double indoorTemp = 22.0;
            List<double> skyView = new List<double>();

            // GetDataList returns false when unwired. An empty list is rejected too, because
            // nothing can be solved.
            if (!da.GetDataList(0, pts) || pts.Count == 0) { Error("Provide analysis points."); return null; }
            // Vectors must match the points one to one. The hash and the tilt loop both index them
            // in parallel.
            if (!da.GetDataList(1, vecs) || vecs.Count != pts.Count) { Error($"Vectors must be provided, one per point ({pts.Count} expected, got {vecs.Count})."); return null; }
            da.GetData(2, ref epw);
            da.GetData(3, ref mat);
            da.GetData(4, ref indoorTemp);
            // Optional; stays empty when unconnected.
            da.GetDataList(5, skyView);

            // The material component emits a GH_ObjectWrapper, so it is unwrapped before the type
            // test.
            if (mat is GH_ObjectWrapper gho) mat = gho.Value;
            if (!(mat is SurfaceTempAssembly material))
            {
                Error("Material must come from the SurfaceTemp Material component.");
                return null;
            }
            if (string.IsNullOrWhiteSpace(epw) || !File.Exists(epw))
            {
                Error($"EPW file not found: {epw}");
                return null;
            }

            // Ground is detected by name. Any name containing "ground", in any case, switches the
            // indoor boundary to the EPW mean.
            bool isGround = material.Name?.Contains("ground", StringComparison.OrdinalIgnoreCase) == true;
            return new SolveInputs
            {
                Points = pts, Vectors = vecs, EpwPath = epw, Material = material, IndoorTemp = indoorTemp,
                IsGround = isGround, SkyView = skyView,
                Hash = ComputeInputHash(pts, vecs, epw, material, indoorTemp, isGround, skyView)
            };
        }

        // Emits one full-resolution result item: the per-point matrices live on the
        // item instead of being flattened into one tree branch per point, which for
        // thousands of points costs hundreds of thousands of wires.
        private static void Emit(IGH_DataAccess da, SurfaceTempResult result)
        {
            da.SetData(0, result);
        }
    }
}
