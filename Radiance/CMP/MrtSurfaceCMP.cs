/*
 * Meshes a list of Breps at a target patch size into one combined mesh and a list of tagged
 * radiation polygons. It then applies an optional material reflectance and wraps the result as an
 * MrtSurface. When a temperature tree is connected, TryBuildTemperatureSeries matches the tree's
 * shape against a fixed sequence of layouts and returns an 8760-hour series per polygon. It uses
 * BuildNearestPointMap when the data sits on separate temperature points, and AllBranchesMatch to
 * test branch sizes. Every temperature layout is indexed by the polygon order produced in the
 * meshing loop, so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using MetaFOAM;

namespace Radiance.CMP
{
    public class MrtSurfaceCMP : GH_Component
    {
        /// <summary>
        /// Length of every per-polygon series built below. Inputs with more hourly items are
        /// truncated to this count.
        /// </summary>
        private const int HoursPerYear = 8760;

        public MrtSurfaceCMP() : base(
            "MRT Surface",
            "Surface",
            "Mesh Breps into a tagged radiation surface for an MRT analysis.",
            "Eddy3D",
            "11 | MRT · Radiation")
        { }

        public override Guid ComponentGuid => new Guid("B6A1F2C0-3D4E-4F50-9A11-1C2D3E4F5A60");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var icon = GUI.Eddy3DIcons.For(Name);
                if (icon is not null) return icon;
                var bytes = Properties.Resources.Eddy_MRT_Surface_Settings;
                if (bytes is null) return null;
                // The bitmap reads from the stream for its whole life, so the stream stays open.
                var stream = new System.IO.MemoryStream(bytes);
                return new System.Drawing.Bitmap(stream);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Geometry", "G", "Surface geometry to mesh.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Type", "T", "Surface type: 0 Building, 1 Ground, 2 Vegetation, 3 Tree.", GH_ParamAccess.item, (int)RadiationSurfaceType.Building);
            pManager.AddBooleanParameter("Simulated", "S", "True if the surface temperature is solved; false treats it as ambient.", GH_ParamAccess.item, true);
            pManager.AddNumberParameter("Patch Size", "P", "Target mesh patch edge length (m) for view-factor resolution.", GH_ParamAccess.item, 3.0);
            pManager.AddGenericParameter("Material", "Mat",
                "Optional material from a Surface / Vegetation / Tree Settings component; overrides the default reflectance / Radiance material for this surface.",
                GH_ParamAccess.item);
            pManager[4].Optional = true;
            // Access.tree: an annual-temperature tree must reach the branches below unflattened, since a flat 8,760-item list is
            // indistinguishable from one hour across every surface.
            pManager.AddNumberParameter("Temperature", "Tsrf",
                "Optional surface temperature (°C) for longwave MRT. Connect SurfaceTemp directly: both {hour}(surface points) and {surface point}(hours) trees are accepted. A single value or one shared 8760-hour series is also supported. Overrides Simulated.",
                GH_ParamAccess.tree);
            pManager[5].Optional = true;
            pManager.AddPointParameter("Temperature Points", "TempPts",
                "Optional points used to calculate SurfaceTemp. When their count differs from the MRT mesh polygon count, each polygon uses its nearest temperature sample.",
                GH_ParamAccess.list);
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Surface", "S", "Tagged radiation surface for the MRT component.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Mesh", "M", "The meshed surface (preview).", GH_ParamAccess.item);
        }

        /// <summary>
        /// Restamps the temperature parameter's access to tree after a saved document is read.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Input 5 is declared with tree access; this sets it again after the base read, but
            // only if the loaded component has at least six inputs.
            var ok = base.Read(reader);
            if (Params.Input.Count > 5)
                Params.Input[5].Access = GH_ParamAccess.tree;
            return ok;
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var breps = new List<Brep?>();
            // A failed read or an empty list returns without messages or outputs.
            if (!da.GetDataList(0, breps) || breps.Count == 0) return;

            var typeInt = (int)RadiationSurfaceType.Building;
            da.GetData(1, ref typeInt);
            var simulated = true;
            da.GetData(2, ref simulated);
            var patchSize = 3.0;
            da.GetData(3, ref patchSize);
            object? matObj = null;
            da.GetData(4, ref matObj);
            // A material that arrives wrapped in GH_ObjectWrapper is unwrapped first. Anything
            // that is not a RadMaterial leaves material null, so the defaults stay in place.
            if (matObj is GH_ObjectWrapper wrapper) matObj = wrapper.Value;
            var material = matObj as RadMaterial;
            var tempTree = default(GH_Structure<GH_Number>?);
            da.GetDataTree(5, out tempTree);
            var temperaturePoints = new List<Point3d>();
            da.GetDataList(6, temperaturePoints);

            // Out-of-range types are clamped instead of rejected: 7 becomes 3 (Tree) and -2
            // becomes 0 (Building).
            if (typeInt < 0 || typeInt > 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Type must be 0-3; clamping.");
                typeInt = Math.Max(0, Math.Min(3, typeInt));
            }
            var type = (RadiationSurfaceType)typeInt;

            // Any supplied temperature signal makes this surface an MRT heat source;
            // otherwise the Simulated toggle retains the ambient-temperature behavior.
            var temperatureConnected = tempTree?.DataCount > 0;
            // Connected temperature data always overrides the Simulated toggle, and each polygon
            // is stamped TemperatureInput again below.
            var simType = temperatureConnected ? SimulationType.TemperatureInput
                : simulated ? SimulationType.Simulated : SimulationType.Ambient;

            var combinedMesh = new Mesh();
            var polygons = new List<RadPolygon>();
            // Null entries are skipped. Each Brep's mesh is appended to the combined preview mesh
            // and its polygons to the list, so polygon order follows Brep order and then the order
            // MeshToPolygons returns.
            foreach (var b in breps)
            {
                if (b is null) continue;
                var m = RadIngest.BrepToMesh(b, patchSize);
                combinedMesh.Append(m);
                polygons.AddRange(RadIngest.MeshToPolygons(m, type, $"{type}", simType, 0.5));
            }
            // If every Brep is null or yields no faces, the solve ends with an error before any
            // output is set.
            if (polygons.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No mesh faces produced from the input geometry.");
                return;
            }

            // Only a material with a non-null Reflectance overrides refl, and the same value goes
            // to every polygon. The material itself still travels on the MrtSurface either way.
            if (material?.Reflectance is { } reflectance)
                foreach (var polygon in polygons) polygon.refl = reflectance;

            if (temperatureConnected)
            {
                // A shape mismatch aborts the solve with the message built by
                // TryBuildTemperatureSeries. On success, temperatures holds exactly one series per
                // polygon, index-aligned with polygons.
                if (!TryBuildTemperatureSeries(tempTree!, polygons, temperaturePoints,
                    out var temperatures, out var temperatureError))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, temperatureError);
                    return;
                }

                for (var i = 0; i < polygons.Count; i++)
                {
                    polygons[i].SimulationType = SimulationType.TemperatureInput;
                    polygons[i].TemperatureOverride = temperatures[i];
                }
            }

            var surface = new MrtSurface(polygons, combinedMesh, type) { Material = material };
            da.SetData(0, new GH_ObjectWrapper(surface));
            da.SetData(1, combinedMesh);
        }

        /// <summary>
        /// Cases are tried in order and the first match wins. With one polygon and a single
        /// 8760-item branch, the shared-series case fires before the per-polygon case. With 100
        /// polygons, 8760 branches of 100 values hit the hour-major case. 100 branches of 8760
        /// values fail that case (PathCount 100 &lt; 8760) and fall to the per-polygon case.
        /// </summary>
        private static bool TryBuildTemperatureSeries(
            GH_Structure<GH_Number> tree,
            IReadOnlyList<RadPolygon> polygons,
            IReadOnlyList<Point3d> temperaturePoints,
            out float[][] result,
            out string error)
        {
            var polygonCount = polygons.Count;
            result = null!;
            error = null!;

            // Constant or one hourly series shared by every surface.
            if (tree.DataCount == 1)
            {
                // There is exactly one item in the whole tree. Its value, read at Branches[0][0],
                // fills a separate 8760-value array for each polygon.
                var value = (float)tree.Branches[0][0].Value;
                result = new float[polygonCount][];
                for (var p = 0; p < polygonCount; p++)
                {
                    var series = new float[HoursPerYear];
                    for (var h = 0; h < HoursPerYear; h++) series[h] = value;
                    result[p] = series;
                }
                return true;
            }

            // One hourly series on a temperature sample grid.
            if (tree.PathCount == 1 && temperaturePoints.Count > 0
                && tree.Branches[0].Count == temperaturePoints.Count)
            {
                // A single branch whose length equals the temperature point count is read as one
                // value per sample, not per hour. Each polygon takes its nearest sample's value
                // and repeats it for all 8760 hours. This case runs before the next one, so 8760
                // points with an 8760-item branch are treated as samples.
                var map = BuildNearestPointMap(polygons, temperaturePoints);
                result = new float[polygonCount][];
                for (var p = 0; p < polygonCount; p++)
                {
                    var value = (float)tree.Branches[0][map[p]].Value;
                    var series = new float[HoursPerYear];
                    for (var h = 0; h < HoursPerYear; h++) series[h] = value;
                    result[p] = series;
                }
                return true;
            }

            // One hourly series shared by every MRT polygon.
            if (tree.PathCount == 1 && tree.Branches[0].Count >= HoursPerYear)
            {
                // Only the first 8760 items are used. One array instance is assigned to every
                // polygon, so writing to one polygon's series changes all of them.
                var series = new float[HoursPerYear];
                for (var h = 0; h < HoursPerYear; h++)
                    series[h] = (float)tree.Branches[0][h].Value;
                result = new float[polygonCount][];
                for (var p = 0; p < polygonCount; p++) result[p] = series;
                return true;
            }

            // Primary contract: {hour} branches, each with one value per MRT polygon.
            if (tree.PathCount >= HoursPerYear
                && AllBranchesMatch(tree, HoursPerYear, polygonCount, exact: true))
            {
                // Hour-major input: branch h holds the values for hour h, and the loop transposes
                // them into polygon-major arrays. Exact counts are required for the first 8760
                // branches only; any later branches are ignored.
                result = new float[polygonCount][];
                for (var p = 0; p < polygonCount; p++) result[p] = new float[HoursPerYear];
                for (var h = 0; h < HoursPerYear; h++)
                    for (var p = 0; p < polygonCount; p++)
                        result[p][h] = (float)tree.Branches[h][p].Value;
                return true;
            }

            // Primary tree contract on a decoupled temperature-measurement grid.
            if (tree.PathCount >= HoursPerYear && temperaturePoints.Count > 0
                && AllBranchesMatch(tree, HoursPerYear, temperaturePoints.Count, exact: true))
            {
                // This is the same hour-major layout indexed by sample, and each polygon copies
                // its nearest sample's column across all hours.
                var map = BuildNearestPointMap(polygons, temperaturePoints);
                result = new float[polygonCount][];
                for (var p = 0; p < polygonCount; p++)
                {
                    result[p] = new float[HoursPerYear];
                    var sample = map[p];
                    for (var h = 0; h < HoursPerYear; h++)
                        result[p][h] = (float)tree.Branches[h][sample].Value;
                }
                return true;
            }

            // Secondary contract: one {surface point} branch per polygon, with hours in list items.
            if (tree.PathCount == polygonCount
                && AllBranchesMatch(tree, polygonCount, HoursPerYear, exact: false))
            {
                // Polygon-major input: branch p must hold at least 8760 items, and any items
                // beyond the first 8760 are ignored.
                result = new float[polygonCount][];
                for (var p = 0; p < polygonCount; p++)
                {
                    result[p] = new float[HoursPerYear];
                    for (var h = 0; h < HoursPerYear; h++)
                        result[p][h] = (float)tree.Branches[p][h].Value;
                }
                return true;
            }

            // Same branch-local contract on a decoupled temperature-measurement grid.
            if (tree.PathCount == temperaturePoints.Count && temperaturePoints.Count > 0
                && AllBranchesMatch(tree, temperaturePoints.Count, HoursPerYear, exact: false))
            {
                // Polygon-major layout on samples: each polygon copies the first 8760 items of its
                // nearest sample's branch.
                var map = BuildNearestPointMap(polygons, temperaturePoints);
                result = new float[polygonCount][];
                for (var p = 0; p < polygonCount; p++)
                {
                    result[p] = new float[HoursPerYear];
                    var sample = map[p];
                    for (var h = 0; h < HoursPerYear; h++)
                        result[p][h] = (float)tree.Branches[sample][h].Value;
                }
                return true;
            }

            // Reached when no layout matched. result stays null, and the caller reports this text
            // as an error.
            error = "Temperature data does not match the " + polygonCount + " MRT mesh polygons. "
                + "Connect one Temperature Point per temperature sample, or provide a {hour}(point) annual tree, "
                + "{polygon}(" + HoursPerYear + " hours), one shared " + HoursPerYear + "-hour list, or one constant.";
            return false;
        }

        private static int[] BuildNearestPointMap(
            IReadOnlyList<RadPolygon> polygons,
            IReadOnlyList<Point3d> points)
        {
            // Each polygon is mapped to the index of the point closest to its centroid by squared
            // Euclidean distance, comparing every pair, so the cost grows with polygons times
            // points. The strict comparison keeps the lower index on ties. With no points every
            // entry stays 0, but every caller checks for a non-empty list first.
            var map = new int[polygons.Count];
            for (var i = 0; i < polygons.Count; i++)
            {
                var centroid = polygons[i].Centroid;
                var bestIndex = 0;
                var bestDistance = double.MaxValue;
                for (var j = 0; j < points.Count; j++)
                {
                    var dx = centroid.X - points[j].X;
                    var dy = centroid.Y - points[j].Y;
                    var dz = centroid.Z - points[j].Z;
                    var distance = dx * dx + dy * dy + dz * dz;
                    if (distance < bestDistance) { bestDistance = distance; bestIndex = j; }
                }
                map[i] = bestIndex;
            }
            return map;
        }

        private static bool AllBranchesMatch(
            GH_Structure<GH_Number> tree, int branchCount, int itemCount, bool exact)
        {
            // Only branches 0 to branchCount-1 are checked, for either an exact item count or at
            // least that many. Callers check PathCount first, so these indices exist.
            for (var i = 0; i < branchCount; i++)
            {
                if (exact ? tree.Branches[i].Count != itemCount : tree.Branches[i].Count < itemCount)
                    return false;
            }
            return true;
        }
    }
}
